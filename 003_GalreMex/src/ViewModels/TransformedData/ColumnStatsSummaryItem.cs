/*
 * Holds one row of the column statistics table: raw numeric and category statistics set from
 * outside, plus read-only properties that turn them into display strings. StatsSummary shows the
 * numeric text when any of Mean, Min or Max is set and otherwise falls back to the category text.
 * The class raises no change notifications, so the summaries reflect the values at the moment they
 * are read.
 */
using System.Collections.Generic;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.TransformedData;

/// <summary>
/// 列統計サマリー項目（一覧表の1行）
/// </summary>
public class ColumnStatsSummaryItem
{
    /// <summary>
    /// 変換タイプ
    /// </summary>
    public TransformationType TransformationType { get; set; }

    /// <summary>
    /// 変換タイプ名
    /// </summary>
    public string TransformationTypeName => TransformationType.ToString();

    /// <summary>
    /// カテゴリー列かどうか
    /// </summary>
    public bool IsCategorical { get; set; }

    /// <summary>
    /// 平均
    /// </summary>
    public double? Mean { get; set; }

    /// <summary>
    /// 標準偏差
    /// </summary>
    public double? Std { get; set; }

    /// <summary>
    /// 最小値
    /// </summary>
    public double? Min { get; set; }

    /// <summary>
    /// 最大値
    /// </summary>
    public double? Max { get; set; }

    /// <summary>
    /// 数値統計の要約（統計がない場合は "-"）
    /// </summary>
    public string NumericStatsSummary
    {
        get
        {
            // Std is not part of this check, so a row with only Std set still yields "-" and Std
            // is never shown on its own.
            if (!Mean.HasValue && !Min.HasValue && !Max.HasValue)
                return "-";

            var parts = new List<string>();
            // Each present value is printed with three decimals in a fixed order, e.g. Mean
            // 1.23456 and Max 9 give "Mean=1.235, Max=9.000".
            if (Mean.HasValue)
                parts.Add($"Mean={Mean.Value:F3}");
            if (Std.HasValue)
                parts.Add($"Std={Std.Value:F3}");
            if (Min.HasValue)
                parts.Add($"Min={Min.Value:F3}");
            if (Max.HasValue)
                parts.Add($"Max={Max.Value:F3}");
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// カテゴリー数
    /// </summary>
    public int? CategoryCount { get; set; }

    /// <summary>
    /// 主要カテゴリー（カンマ区切り）
    /// </summary>
    public string? TopCategories { get; set; }

    /// <summary>
    /// 低頻度集約前のカテゴリー数
    /// </summary>
    public int? OriginalCategoryCount { get; set; }

    /// <summary>
    /// 低頻度集約後のカバレッジ率
    /// </summary>
    public double? CoverageRatio { get; set; }

    /// <summary>
    /// 集約されたカテゴリー数
    /// </summary>
    public int? AggregatedCount { get; set; }

    /// <summary>
    /// カテゴリー統計の要約（カテゴリー数がない場合は "-"）
    /// </summary>
    public string CategoryStatsSummary
    {
        get
        {
            if (!CategoryCount.HasValue)
                return "-";

            // Coverage takes precedence over the aggregated count; when OriginalCategoryCount is
            // set but neither branch matches, control falls through to the plain count format
            // below.
            if (OriginalCategoryCount.HasValue)
            {
                var count = CategoryCount.Value;
                var originalCount = OriginalCategoryCount.Value;
                if (CoverageRatio.HasValue)
                {
                    // The cast truncates rather than rounds, so a ratio of 0.956 gives 95%.
                    var coveragePercent = (int)(CoverageRatio.Value * 100d);
                    return $"{count}/{originalCount}カテゴリ ({coveragePercent}%カバレッジ)";
                }
                if (AggregatedCount.HasValue && AggregatedCount.Value > 0)
                {
                    return $"{count}/{originalCount}カテゴリ ({AggregatedCount}集約)";
                }
            }

            // E.g. CategoryCount 3 with TopCategories "a, b, c" gives "3カテゴリ (a, b, c)".
            var summary = $"{CategoryCount}カテゴリ";
            if (!string.IsNullOrEmpty(TopCategories))
            {
                summary = summary + " (" + TopCategories + ")";
            }
            return summary;
        }
    }

    /// <summary>
    /// 統計の要約（数値統計があれば数値統計、なければカテゴリー統計）
    /// </summary>
    public string StatsSummary
    {
        get
        {
            // Comparing against "-" relies on NumericStatsSummary returning exactly that marker
            // when no numeric values exist.
            var numeric = NumericStatsSummary;
            if (numeric != "-")
                return numeric;
            return CategoryStatsSummary;
        }
    }

    /// <summary>
    /// 選択状態
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// 列名
    /// </summary>
    public string ColumnName { get; set; } = string.Empty;

    /// <summary>
    /// 出力列数
    /// </summary>
    public int OutputColumnCount { get; set; } = 1;
}
