/*
 * Converts a finishing position into a ranking score by subtracting it from 18, so better finishes
 * score higher; position 0 yields null instead of a score.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Labeling.Labelers;

/// <summary>
/// 順位スコアラベラー（Ranking用スコア変換）
/// ラベル = MaxHorses - 着順（1着=最高スコア）
/// </summary>
public class RankingScoreLabeler : ILabeler
{
    private const int MaxHorses = 18;

    public string Id => "ranking-score";
    public string DisplayName => "順位スコア（Ranking用）";
    public string Description => "着順を反転してスコアに変換。LightGBM Ranking用。";
    public TargetType TargetType => TargetType.RankingScore;
    public TaskType ResultingTaskType => TaskType.Ranking;

    public object? ComputeLabel(SE horse, RA race)
    {
        if (horse.KakuteiJyuni == 0)
            return null;

        // For example, 1st gives 17.0f, 3rd gives 15.0f and 18th gives 0.0f; a position of 19
        // would give -1.0f.
        return (float)(MaxHorses - horse.KakuteiJyuni);
    }
}
