/*
 * Counts how often each value appears in the nominal-scale columns of dataset rows. Column names
 * are selected from metadata by scale type. Each column's values are turned into string keys and
 * tallied. The two counting methods share the same tally loop: one returns lists sorted by count,
 * and the other returns plain dictionaries.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation.Models;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// カテゴリ件数集計。
/// </summary>
internal static class CategoryCountCalculator
{
    /// <summary>
    /// 名義尺度の列名一覧を取得
    /// </summary>
    public static List<string> GetCategoricalColumns(
        GalreMex.Services.DatasetGeneration.OaiData.OaiDataMetadata metadata)
    {
        // Metadata without column infos yields an empty list, so the counting methods then return
        // empty results.
        if (metadata.ColumnInfos == null) return new List<string>();
        return metadata.ColumnInfos
            .Where(c => c.ScaleType == ScaleType.Nominal)
            .Select(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// カテゴリ別の件数集計
    /// 件数の多い順にソート
    /// </summary>
    public static Dictionary<string, List<CategoryCount>> ComputeCategoryCountsSorted(
        List<DatasetRow> rows,
        List<string> categoricalColumns)
    {
        var result = new Dictionary<string, List<CategoryCount>>();

        foreach (var col in categoricalColumns)
        {
            var counts = new Dictionary<string, int>();
            foreach (var row in rows)
            {
                // Rows that lack the column are skipped rather than counted, while a present but
                // null value is tallied under the "(null)" key.
                if (row.Features.TryGetValue(col, out var val))
                {
                    // Keys come from ToString, so different objects that print the same text merge
                    // into one category, for example integer 1 and string "1".
                    string key = val?.ToString() ?? "(null)";
                    if (!counts.TryGetValue(key, out _))
                        counts[key] = 0;
                    counts[key]++;
                }
            }

            // OrderByDescending is a stable sort, so categories with equal counts keep the order
            // in which the dictionary enumerates them.
            var sorted = counts
                .OrderByDescending(kv => kv.Value)
                .Select(kv => new CategoryCount { Category = kv.Key, Count = kv.Value })
                .ToList();

            // A column name listed twice simply overwrites its earlier entry with identical
            // counts.
            result[col] = sorted;
        }

        return result;
    }

    /// <summary>
    /// カテゴリ別の件数集計（Dictionary形式）
    /// 値は ToString() で文字列化してからキーにする
    /// </summary>
    public static Dictionary<string, Dictionary<string, int>> ComputeCategoryCountsRaw(
        List<DatasetRow> rows,
        List<string> categoricalColumns)
    {
        var result = new Dictionary<string, Dictionary<string, int>>();

        foreach (var col in categoricalColumns)
        {
            var counts = new Dictionary<string, int>();
            foreach (var row in rows)
            {
                if (row.Features.TryGetValue(col, out var val))
                {
                    string key = val?.ToString() ?? "(null)";
                    if (!counts.TryGetValue(key, out _))
                        counts[key] = 0;
                    counts[key]++;
                }
            }
            // Unlike the sorted variant, the counts are kept unordered and are looked up by
            // category key.
            result[col] = counts;
        }

        return result;
    }
}
