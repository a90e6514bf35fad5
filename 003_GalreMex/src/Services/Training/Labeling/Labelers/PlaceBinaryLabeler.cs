/*
 * Turns a horse's finishing position into a binary place label: positions 1 to 3 give 1, any other
 * nonzero position gives 0, and position 0 gives null so no label is produced.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Labeling.Labelers;

/// <summary>
/// 複勝圏判定二値分類ラベラー
/// 3着以内の馬を1、それ以外を0とする
/// </summary>
public class PlaceBinaryLabeler : ILabeler
{
    public string Id => "place-binary";
    public string DisplayName => "複勝圏判定";
    public string Description => "3着以内の馬を1、それ以外を0とする二値分類ラベル。";
    public TargetType TargetType => TargetType.Top3Binary;
    public TaskType ResultingTaskType => TaskType.BinaryClassification;

    public object? ComputeLabel(SE horse, RA race)
    {
        if (horse.KakuteiJyuni == 0)
            return null;

        // The lower bound excludes nothing in practice after the zero check, except negative
        // positions, which fall to 0.
        return horse.KakuteiJyuni >= 1 && horse.KakuteiJyuni <= 3 ? 1 : 0;
    }
}
