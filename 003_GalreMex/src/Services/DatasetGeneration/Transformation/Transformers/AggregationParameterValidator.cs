/*
 * Rejects out-of-range aggregation settings by throwing ArgumentOutOfRangeException. The checks
 * run in turn, so only the first bad value is reported.
 */
namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// カテゴリを集約する Transformer (ラベル/ワンホット) の集約パラメータ検証の共通処理。
/// 不正値を暗黙に正規化せず、例外として検知する。
/// </summary>
internal static class AggregationParameterValidator
{
    /// <summary>
    /// 集約パラメータの値域を検証する。null は未指定として検証しない。
    /// </summary>
    public static void Validate(int? minCategoryFrequency, int? maxCategories, double? coverageRatio)
    {
        // A null value skips its check, while 0 or a negative value throws.
        if (minCategoryFrequency is { } minFrequency && minFrequency < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minCategoryFrequency), minCategoryFrequency, "最小出現回数は1以上である必要があります。");
        }

        if (maxCategories is { } max && max < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCategories), maxCategories, "最大カテゴリ数は1以上である必要があります。");
        }

        // The ratio must lie in (0, 1]: 1.0 passes, while 0, NaN and infinity throw.
        if (coverageRatio is { } ratio && (!double.IsFinite(ratio) || ratio is <= 0 or > 1))
        {
            throw new ArgumentOutOfRangeException(
                nameof(coverageRatio), coverageRatio, "カバレッジ率は有限値かつ0より大きく1以下である必要があります。");
        }
    }
}
