/*
 * Marks a horse 1 only when it finished first and 0 for any other nonzero position; position 0
 * yields null, leaving the horse unlabeled.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Labeling.Labelers;

/// <summary>
/// 勝ち判定二値分類ラベラー
/// 1着の馬を1、それ以外を0とする
/// </summary>
public class WinnerBinaryLabeler : ILabeler
{
    public string Id => "winner-binary";
    public string DisplayName => "勝ち判定";
    public string Description => "1着の馬を1、それ以外を0とする二値分類ラベル。";
    public TargetType TargetType => TargetType.WinnerBinary;
    public TaskType ResultingTaskType => TaskType.BinaryClassification;

    public object? ComputeLabel(SE horse, RA race)
    {
        if (horse.KakuteiJyuni == 0)
            return null;

        return horse.KakuteiJyuni == 1 ? 1 : 0;
    }
}
