using System;
using System.Collections.Generic;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 取込特徴量値1行を表す。
/// 数値特徴量は <see cref="ValueNum"/>、文字列特徴量は <see cref="ValueText"/> を使う。
/// </summary>
public sealed class ImportedFeatureValueRow
{
    /// <summary>レースID。</summary>
    public string RaceId { get; init; } = string.Empty;

    /// <summary>血統登録番号。</summary>
    public string KettoNum { get; init; } = string.Empty;

    /// <summary>数値値（文字列特徴量の場合は null）。</summary>
    public double? ValueNum { get; init; }

    /// <summary>文字列値（数値特徴量の場合は null）。</summary>
    public string? ValueText { get; init; }
}

/// <summary>
/// 取込特徴量値のページ取得結果。
/// </summary>
public sealed class ImportedFeatureValuesPage
{
    /// <summary>該当行の総数（ページング前）。</summary>
    public int TotalCount { get; init; }

    /// <summary>現在ページの行。</summary>
    public IReadOnlyList<ImportedFeatureValueRow> Items { get; init; } = Array.Empty<ImportedFeatureValueRow>();
}

/// <summary>
/// 取込特徴量の値分布統計。
/// 数値系と文字列系を分けて返す。
/// </summary>
public sealed class ImportedFeatureValueStats
{
    /// <summary>数値値の件数。</summary>
    public int NumericCount { get; init; }

    /// <summary>数値最小値（数値値がない場合は null）。</summary>
    public double? Min { get; init; }

    /// <summary>数値最大値（数値値がない場合は null）。</summary>
    public double? Max { get; init; }

    /// <summary>数値平均値（数値値がない場合は null）。</summary>
    public double? Average { get; init; }

    /// <summary>文字列値の件数。</summary>
    public int TextCount { get; init; }

    /// <summary>文字列値の異なり数。</summary>
    public int DistinctTextCount { get; init; }
}
