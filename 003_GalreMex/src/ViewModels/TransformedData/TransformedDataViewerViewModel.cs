/*
 * Coordinates the viewer window for transformed training data: it keeps the last loaded result,
 * drives the data table, statistics and distribution graph managers from it, and keeps per-split
 * row counts and a row-count label in step. LoadFromTransformedDataResult feeds the result to each
 * manager in turn; afterwards, changing the split type or the selected statistics row re-runs the
 * parts that depend on it. The handler on ColumnStats.PropertyChanged is attached in the
 * constructor and removed in Dispose. Categorical columns are drawn as bar charts from per-split
 * count dictionaries, other columns as a histogram of one feature column.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.ViewModels.TransformedData.Components;
using GalreMex.Services.Training.DataPreparation.Models;
using Nordatra.WpfFoundation.Services;
using Serilog;
using System.Collections.Generic;

namespace GalreMex.ViewModels.TransformedData;

/// <summary>
/// 変換済みデータ確認ViewModel
/// 3つの子Managerがデータ管理・統計管理・グラフ描画を責務分離している。
/// </summary>
public partial class TransformedDataViewerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Null until the first load; most update methods return early or clear their output while it
    /// is null.
    /// </summary>
    private TransformedDataResult? _dataResult;

    /// <summary>
    /// データテーブル管理（データ読み込み・分割別テーブル作成）
    /// </summary>
    public DataTableManager DataTable { get; }

    /// <summary>
    /// 列統計管理（列統計の抽出・数値/カテゴリー統計の整形）
    /// </summary>
    public ColumnStatsManager ColumnStats { get; }

    /// <summary>
    /// 分布グラフ描画管理（グラフの更新・破棄）
    /// </summary>
    public DistributionGraphManager DistributionGraph { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag makes repeated Dispose calls no-ops, so the handler is removed and the graph
        // manager disposed only once.
        if (_disposed) return;
        _disposed = true;

        // ColumnStats.SelectedItem の変更通知購読を解除（リーク防止）
        ColumnStats.PropertyChanged -= OnColumnStatsPropertyChanged;

        DistributionGraph.Dispose();
    }

    private bool _disposed;

    /// <summary>
    /// 現在選択中の分割タイプ
    /// </summary>
    [ObservableProperty]
    private DataSplitTypeItem? _selectedSplitType;

    /// <summary>
    /// 読み込み中フラグ
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// ウィンドウタイトル
    /// </summary>
    [ObservableProperty]
    private string _windowTitle = "学習データ確認";

    /// <summary>
    /// 現在表示中の分割タイプの件数表示
    /// </summary>
    [ObservableProperty]
    private string _currentRowCountDisplay = "0 件";

    /// <summary>
    /// 分割タイプ一覧
    /// </summary>
    public ObservableCollection<DataSplitTypeItem> SplitTypes { get; } = new()
    {
        new DataSplitTypeItem(DataSplitType.Train, "訓練データ"),
        new DataSplitTypeItem(DataSplitType.Validation, "検証データ"),
        new DataSplitTypeItem(DataSplitType.Test, "テストデータ"),
        new DataSplitTypeItem(DataSplitType.All, "全データ")
    };

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="themeService">テーマサービス（テーマ取得用・省略可）</param>
    /// <param name="dataTable">データテーブル管理（省略時は新規作成）</param>
    /// <param name="columnStats">列統計管理（省略時は新規作成）</param>
    /// <param name="graphFactory">グラフマネージャーのファクトリ関数（省略時は標準グラフ使用）</param>
    public TransformedDataViewerViewModel(
        IThemeService? themeService = null,
        DataTableManager? dataTable = null,
        ColumnStatsManager? columnStats = null,
        Func<DistributionGraphManager>? graphFactory = null)
    {
        // Each manager can be injected; when a graph factory is given it takes precedence and
        // themeService is not used.
        DataTable = dataTable ?? new DataTableManager();
        ColumnStats = columnStats ?? new ColumnStatsManager();
        DistributionGraph = graphFactory is not null
            ? graphFactory()
            : new DistributionGraphManager(themeService);
        // This assignment runs the generated change hook, which returns early because no result is
        // loaded yet; the handler is attached only afterwards.
        SelectedSplitType = SplitTypes[0];

        // ColumnStats.SelectedItem 変更を購読し、分布グラフを更新
        ColumnStats.PropertyChanged += OnColumnStatsPropertyChanged;
    }

    private void OnColumnStatsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedItem changes trigger a redraw; other property notifications from the
        // manager are ignored.
        if (e.PropertyName == nameof(ColumnStatsManager.SelectedItem))
        {
            UpdateDistributionGraph();
        }
    }

    /// <summary>
    /// 変換済みデータを読み込ませる
    /// </summary>
    public void LoadFromTransformedDataResult(TransformedDataResult result)
    {
        // IsLoading is reset in finally, so a failing manager call does not leave the flag set,
        // while the exception itself still propagates.
        IsLoading = true;
        try
        {
            // Storing the result first matters because the split counts, the row-count label and
            // the graph all read _dataResult. LoadStats sets SelectedItem, whose handler already
            // redraws the graph before RefreshDataTable runs; the explicit graph update at the end
            // redraws once the table and label are current.
            _dataResult = result;

            // ウィンドウタイトル更新
            WindowTitle = $"学習データ確認 - {result.ConfigName}";

            // 分割タイプごとの行数を更新
            UpdateSplitTypeCounts();

            // データテーブルマネージャーにデータを設定
            DataTable.SetData(result);

            // 列統計管理に統計を読み込ませる
            ColumnStats.LoadStats(result);

            // データテーブルを更新
            RefreshDataTable();

            // 表示件数を更新
            UpdateRowCountDisplay();

            // 分布グラフを更新
            UpdateDistributionGraph();

            Log.Information("[TransformedDataViewerViewModel] データ読み込み完了 - Train: {Train}, Val: {Val}, Test: {Test}",
                result.TrainRowCount, result.ValidationRowCount, result.TestRowCount);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 分割タイプごとの行数を更新
    /// </summary>
    private void UpdateSplitTypeCounts()
    {
        if (_dataResult is null) return;

        foreach (var item in SplitTypes)
        {
            // Each RowCount assignment also re-announces DisplayText, so the split selector labels
            // update in place; an unknown split type shows 0.
            item.RowCount = item.Type switch
            {
                DataSplitType.Train => _dataResult.TrainRowCount,
                DataSplitType.Validation => _dataResult.ValidationRowCount,
                DataSplitType.Test => _dataResult.TestRowCount,
                DataSplitType.All => _dataResult.TotalRowCount,
                _ => 0
            };
        }
    }

    /// <summary>
    /// データテーブルを現在の分割タイプで再作成
    /// </summary>
    private void RefreshDataTable()
    {
        if (SelectedSplitType is null)
            return;

        DataTable.CreateDataTable(SelectedSplitType.Type);
    }

    /// <summary>
    /// 表示件数を更新
    /// 表示行数が該当件数より少ない場合は制限中として表示する
    /// </summary>
    private void UpdateRowCountDisplay()
    {
        if (_dataResult is null || SelectedSplitType is null)
        {
            CurrentRowCountDisplay = "0 件";
            return;
        }

        // The same split-to-count mapping as UpdateSplitTypeCounts, applied to the selected split
        // only.
        var totalRows = SelectedSplitType.Type switch
        {
            DataSplitType.Train => _dataResult.TrainRowCount,
            DataSplitType.Validation => _dataResult.ValidationRowCount,
            DataSplitType.Test => _dataResult.TestRowCount,
            DataSplitType.All => _dataResult.TotalRowCount,
            _ => 0
        };

        // E.g. 1,000 displayed rows out of 25,000 gives "1,000 / 25,000 件（制限中）"; when the table
        // shows at least the total, only the total is shown. N0 uses the current culture's group
        // separator.
        if (DataTable.DisplayedRowCount < totalRows)
        {
            CurrentRowCountDisplay = $"{DataTable.DisplayedRowCount:N0} / {totalRows:N0} 件（制限中）";
        }
        else
        {
            CurrentRowCountDisplay = $"{totalRows:N0} 件";
        }
    }

    /// <summary>
    /// 分布グラフを更新
    /// </summary>
    private void UpdateDistributionGraph()
    {
        try
        {
            // Any missing input clears the graph, so no chart stays on screen for an earlier
            // column or split.
            if (_dataResult is null || SelectedSplitType is null || ColumnStats.SelectedItem is null)
            {
                DistributionGraph.Clear();
                return;
            }

            var selectedStats = ColumnStats.SelectedItem;
            var columnName = selectedStats.ColumnName;

            // The categorical flag, taken from the metadata scale type, selects a bar chart of
            // category counts; every other column gets a histogram.
            if (selectedStats.IsCategorical)
            {
                var (counts, isTrainOnly) = GetCategoryCounts(columnName, SelectedSplitType.Type);
                DistributionGraph.UpdateBarChart(columnName, counts, isTrainOnly);
            }
            else
            {
                // Only the first matching feature column in FeatureColumnOrder is plotted: for
                // color with features color_red and color_blue, only color_red's values are shown.
                var mergedColumns = ColumnStats.GetSelectedOutputColumnNames(_dataResult.FeatureColumnOrder);
                if (mergedColumns.Count == 0)
                {
                    DistributionGraph.Clear();
                    return;
                }
                var values = DataTable.GetColumnValues(mergedColumns[0], SelectedSplitType.Type);
                DistributionGraph.UpdateHistogram(mergedColumns[0], values, 30);
            }
        }
        catch (Exception ex)
        {
            // Errors from the managers are logged and the graph cleared instead of propagating, so
            // a failing column does not break selection changes or loading.
            Log.Error(ex, "[TransformedDataViewerViewModel] 分布グラフの更新に失敗: Column={Column}",
                ColumnStats.SelectedItem?.ColumnName ?? "(unknown)");
            DistributionGraph.Clear();
        }
    }

    /// <summary>
    /// カテゴリー値の出現回数を取得してCategoryCountリストに変換する
    /// Train に存在しないカテゴリー（Validation/Test の未知カテゴリ）も棒グラフに表示する
    /// </summary>
    private (List<CategoryCount> counts, bool isTrainOnly) GetCategoryCounts(string columnName, DataSplitType splitType)
    {
        if (_dataResult is null)
            return (new List<CategoryCount>(), false);

        // A column without Train counts shows no bars for any split, even if Validation or Test
        // have counts for it.
        if (!_dataResult.TrainCategoryCounts.TryGetValue(columnName, out var trainCategories))
            return (new List<CategoryCount>(), false);

        // Trainデータの場合は、学習時のカテゴリ数を返す
        if (splitType == DataSplitType.Train)
            return (trainCategories, true);

        // Validation/Test/Allの場合は対象スプリットの実データからカテゴリ数を取得
        Dictionary<string, int>? targetCounts = splitType switch
        {
            DataSplitType.Validation => _dataResult.ValidationCategoryCounts.GetValueOrDefault(columnName),
            DataSplitType.Test => _dataResult.TestCategoryCounts.GetValueOrDefault(columnName),
            DataSplitType.All => MergeCategoryCounts(columnName),
            _ => null
        };

        // A split with no dictionary for this column yields an empty chart rather than bars of
        // zeros.
        if (targetCounts is null)
            return (new List<CategoryCount>(), false);

        // Train のカテゴリ定義を基準に対象スプリットの件数を割り当てる
        // 対象スプリットの件数が0のカテゴリも表示する
        var mergedCounts = trainCategories
            .Select(tc => new CategoryCount
            {
                Category = tc.Category,
                Count = targetCounts.GetValueOrDefault(tc.Category)
            })
            .ToList();

        // 対象スプリットにのみ存在し、Train にはないカテゴリも追加（件数降順）
        var trainCategories_ = trainCategories.Select(tc => tc.Category).ToHashSet();
        // Train categories come first, in their stored order, with the target split's count or
        // zero. Categories seen only in the target split follow by descending count. E.g. Train
        // [a, b] with Test {b:4, z:2} gives a:0, b:4, z:2.
        var trainOnlyCounts = targetCounts
            .Where(kv => !trainCategories_.Contains(kv.Key))
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new CategoryCount { Category = kv.Key, Count = kv.Value });
        mergedCounts.AddRange(trainOnlyCounts);

        // isTrainOnly is true only on the Train path above, where the stored Train counts are
        // returned unchanged.
        return (mergedCounts, false); // 観測データ分布
    }

    /// <summary>
    /// 訓練・検証・テストデータのカテゴリー件数をマージする
    /// </summary>
    private Dictionary<string, int> MergeCategoryCounts(string columnName)
    {
        // Sums counts per category across Train, Validation and Test, and a split without this
        // column adds nothing: Train a:5 with Validation a:2, b:1 gives a:7, b:1.
        var merged = new Dictionary<string, int>();

        // The null-forgiving operator relies on the caller having checked _dataResult, as
        // GetCategoryCounts does before reaching here. If Train lists a category twice, the later
        // count overwrites the earlier one.
        if (_dataResult!.TrainCategoryCounts.TryGetValue(columnName, out var trainCounts))
        {
            foreach (var tc in trainCounts)
                merged[tc.Category] = tc.Count;
        }

        if (_dataResult.ValidationCategoryCounts.TryGetValue(columnName, out var valCounts))
        {
            foreach (var (cat, count) in valCounts)
            {
                // Seeding zero lets the += below work for categories that Train did not have.
                if (!merged.TryGetValue(cat, out _))
                    merged[cat] = 0;
                merged[cat] += count;
            }
        }

        if (_dataResult.TestCategoryCounts.TryGetValue(columnName, out var testCounts))
        {
            foreach (var (cat, count) in testCounts)
            {
                if (!merged.TryGetValue(cat, out _))
                    merged[cat] = 0;
                merged[cat] += count;
            }
        }

        return merged;
    }

    partial void OnSelectedSplitTypeChanged(DataSplitTypeItem? value)
    {
        // Changes before the first load, including the one made in the constructor, do nothing;
        // after a load, the table, label and graph are rebuilt for the new split.
        if (value is null || _dataResult is null)
            return;

        // データテーブルを再作成
        RefreshDataTable();

        // 表示件数を更新
        UpdateRowCountDisplay();

        // 分布グラフを再更新（分割タイプ変更でカテゴリー列のカウント表示が変わるため）
        UpdateDistributionGraph();
    }
}

/// <summary>
/// データ分割タイプ選択肢
/// </summary>
public class DataSplitTypeItem : ObservableObject
{
    private int _rowCount;

    /// <summary>
    /// データ分割タイプ
    /// </summary>
    public DataSplitType Type { get; }

    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 行数
    /// </summary>
    public int RowCount
    {
        get => _rowCount;
        set
        {
            // SetProperty returns false when the value is unchanged, so DisplayText is
            // re-announced only on a real change; it is computed from RowCount and has no
            // notification of its own.
            if (SetProperty(ref _rowCount, value))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    /// <summary>
    /// 表示テキスト（例: "訓練データ (1,200件)"）
    /// </summary>
    public string DisplayText => $"{DisplayName} ({RowCount:N0}件)";

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public DataSplitTypeItem(DataSplitType type, string displayName)
    {
        Type = type;
        DisplayName = displayName;
    }
}
