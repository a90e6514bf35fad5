/*
 * Uses a horse's finishing position directly as a float regression label, so lower values mean
 * better finishes. A position of 0 yields null, leaving the horse unlabeled.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Labeling.Labelers;

/// <summary>
/// 着順ラベラー
/// 着順をそのまま回帰ラベルとして使用する
/// </summary>
public class RankingLabeler : ILabeler
{
    public string Id => "ranking";
    public string DisplayName => "着順";
    public string Description => "着順をそのまま回帰ラベルとして使用。";
    public TargetType TargetType => TargetType.Ranking;
    public TaskType ResultingTaskType => TaskType.Regression;

    public object? ComputeLabel(SE horse, RA race)
    {
        if (horse.KakuteiJyuni == 0)
            return null;

        // For example, 3rd place becomes 3.0f.
        return (float)horse.KakuteiJyuni;
    }
}
