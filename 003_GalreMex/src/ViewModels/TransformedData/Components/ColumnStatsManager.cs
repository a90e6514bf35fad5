/*
 * Builds the list of column statistics rows from a TransformedDataResult and tracks which row is
 * selected. LoadStats walks the metadata's analysis columns in order, turns each into a
 * ColumnStatsSummaryItem from the matching ColumnStats entry and the metadata's scale types, then
 * selects the first row. SelectedItem is an observable property, so setting it raises
 * PropertyChanged for listeners, and GetSelectedOutputColumnNames maps the selected row back to
 * feature columns by name.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation.Models;

namespace GalreMex.ViewModels.TransformedData.Components;

/// <summary>
/// 列統計管理クラス
/// 列統計の抽出・変換（数値統計/カテゴリー統計整形）の責務を持つ。
/// </summary>
public partial class ColumnStatsManager : ObservableObject
{
    /// <summary>
    /// 列統計（一覧表描画ソース）
    /// </summary>
    public ObservableCollection<ColumnStatsSummaryItem> Items { get; } = new();

    /// <summary>
    /// 選択中の列統計項目
    /// </summary>
    [ObservableProperty]
    private ColumnStatsSummaryItem? _selectedItem;

    /// <summary>
    /// 変換済みデータの統計情報を読み込ませる
    /// カテゴリー列以外の数値統計（Mean/Std/Min/Max）も取得する。
    /// </summary>
    public void LoadStats(TransformedDataResult dataResult)
    {
        // Clearing keeps the same collection instance, so anything bound to Items sees the rows
        // replaced rather than a new list.
        Items.Clear();

        var metadata = dataResult.Metadata;
        var columnStats = dataResult.ColumnStats;
        var featureColumnOrder = dataResult.FeatureColumnOrder;

        // メタデータの分析対象列から列情報を取得（メタデータがない場合は空）
        var analysisColumns = metadata?.Columns.AnalysisData ?? new List<string>();

        // Only columns listed in the metadata become rows; ColumnStats entries under other names
        // are not shown, and without metadata the table stays empty.
        foreach (var columnName in analysisColumns)
        {
            var item = CreateSummaryItem(columnName, columnStats, featureColumnOrder, metadata);
            Items.Add(item);
        }

        // 最初の項目を自動選択
        if (Items.Count > 0)
        {
            // Setting SelectedItem raises PropertyChanged, which listeners can use to redraw for
            // the new first row; this happens only when at least one row exists.
            SelectedItem = Items[0];
        }
    }

    /// <summary>
    /// 単一列の統計サマリーアイテムを作成
    /// </summary>
    private ColumnStatsSummaryItem CreateSummaryItem(
        string columnName,
        Dictionary<string, ColumnStats> columnStats,
        List<string> featureColumnOrder,
        OaiDataMetadata? metadata)
    {
        var item = new ColumnStatsSummaryItem
        {
            ColumnName = columnName
        };

        // ColumnStatsから情報を取得
        if (columnStats.TryGetValue(columnName, out var stats))
        {
            item.TransformationType = stats.TransformationType;
            item.Mean = stats.Mean;
            item.Std = stats.Std;
            item.Min = stats.Min;
            item.Max = stats.Max;
            // Categories wins over LabelMap for the count; an empty but non-null Categories list
            // gives 0 here because ?? only falls back on null.
            item.CategoryCount = stats.Categories?.Count ?? stats.LabelMap?.Count;

            // 主要カテゴリーを抽出（最大5つ）。Categories を優先し、LabelMap は後方互換用
            if (stats.Categories != null && stats.Categories.Count > 0)
            {
                // With seven categories a to g this yields "a, b, c, d, e, ...".
                item.TopCategories = string.Join(", ", stats.Categories.Take(5));
                if (stats.Categories.Count > 5)
                    item.TopCategories += ", ...";
            }
            else if (stats.LabelMap != null && stats.LabelMap.Count > 0)
            {
                // Only the LabelMap keys are listed, in their enumeration order.
                item.TopCategories = string.Join(", ", stats.LabelMap.Keys.Take(5));
                if (stats.LabelMap.Count > 5)
                    item.TopCategories += ", ...";
            }

            // 低頻度集約情報の設定
            if (stats.LowFrequencyAggregation != null)
            {
                item.OriginalCategoryCount = stats.LowFrequencyAggregation.OriginalCategoryCount;
                item.CoverageRatio = stats.LowFrequencyAggregation.CoverageRatio;
                // AggregatedCount stays null when AggregatedCategories is null, which the summary
                // treats the same as no aggregation.
                item.AggregatedCount = stats.LowFrequencyAggregation.AggregatedCategories?.Count;
            }

            // OutputColumnCount は OutputColumnNames があればその件数を使用し、
            // なければ columnName と一致するか {columnName}_ で始まる特徴量列を数える（0件なら1）
            if (stats.OutputColumnNames != null && stats.OutputColumnNames.Count > 0)
            {
                item.OutputColumnCount = stats.OutputColumnNames.Count;
            }
            else
            {
                // Exact and prefixed names both count: for column color, features color, color_red
                // and color_blue give 3.
                item.OutputColumnCount = featureColumnOrder.Count(c => c.StartsWith(columnName + "_") || c == columnName);
                // The floor of 1 keeps the count at least one even when no feature name matches.
                if (item.OutputColumnCount == 0)
                    item.OutputColumnCount = 1;
            }
        }
        else
        {
            // Columns without a stats entry keep all statistics null, so both of their summaries
            // show "-".
            item.TransformationType = TransformationType.None;
            item.OutputColumnCount = 1;
        }

        // カテゴリー列かどうかの判定（IsCategorical フラグの設定）
        item.IsCategorical = IsCategoricalColumn(columnName, metadata);

        return item;
    }

    /// <summary>
    /// 選択中の列に対応する出力列名を取得
    /// 列名と一致するか {列名}_ で始まる特徴量列を返す
    /// </summary>
    /// <param name="featureColumnOrder">学習時の特徴量列順序</param>
    public List<string> GetSelectedOutputColumnNames(List<string> featureColumnOrder)
    {
        if (SelectedItem is null)
            return new List<string>();

        var baseName = SelectedItem.ColumnName;
        // Uses the same exact-or-prefix rule as the fallback in CreateSummaryItem, keeps the order
        // of featureColumnOrder, and does not consult OutputColumnNames.
        return featureColumnOrder.Where(c => c == baseName || c.StartsWith(baseName + "_")).ToList();
    }

    /// <summary>
    /// 統計情報をクリア
    /// </summary>
    public void Clear()
    {
        Items.Clear();
        // Setting SelectedItem to null raises PropertyChanged, so listeners see the selection
        // removed.
        SelectedItem = null;
    }

    /// <summary>
    /// カテゴリー（ノミナル）列かどうかを判定
    /// OaiDataメタデータのColumnInfo.ScaleTypeがNominalであればノミナル列
    /// </summary>
    private static bool IsCategoricalColumn(string columnName, OaiDataMetadata? metadata)
    {
        if (metadata?.ColumnInfos is null)
            return false;

        // The first ColumnInfo whose name matches exactly decides; a column absent from
        // ColumnInfos counts as non-categorical.
        var columnInfo = metadata.ColumnInfos.FirstOrDefault(c => c.Name == columnName);
        if (columnInfo is null)
            return false;

        return columnInfo.ScaleType == ScaleType.Nominal;
    }
}
