/*
 * Shared helpers for numeric transformers: one chooses the raw substitute for a missing value from
 * the strategy, and the other computes the training mean that the Mean strategy uses.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// 数値トランスフォーマ共通の欠損値（NULL/NaN）処理。
/// 欠損値戦略の解決と、推論時の代替値算出を各トランスフォーマから共有する。
/// </summary>
internal static class NumericMissingValueImputer
{
    /// <summary>
    /// 推論時に欠損値を代替する生値を解決する（<see cref="MissingValueStrategy.Mean"/> / <see cref="MissingValueStrategy.Zero"/>）。
    /// 代替値を使用しない戦略（null または <see cref="MissingValueStrategy.MissingFlag"/>）の場合は null を返す。
    /// </summary>
    public static double? ResolveImputedRawValue(MissingValueStrategy? strategy, double? mean)
    {
        // Mean gives the stored mean, or 0.0 when none is stored; Zero gives 0.0; any other
        // strategy, including null, gives null, and callers then fall back to their own missing
        // output.
        return strategy switch
        {
            MissingValueStrategy.Mean => mean ?? 0.0,
            MissingValueStrategy.Zero => 0.0,
            _ => null
        };
    }

    /// <summary>
    /// 欠損値以外の値から訓練時の平均値を算出する（Mean戦略の代替値の元）。
    /// </summary>
    public static double ComputeMean(IEnumerable<double> nonMissingValues)
    {
        // An existing read-only collection is reused so the input is not enumerated twice, and an
        // empty input returns 0.0 because Average throws on an empty sequence.
        var list = nonMissingValues as IReadOnlyCollection<double> ?? nonMissingValues.ToList();
        return list.Count > 0 ? list.Average() : 0.0;
    }
}
