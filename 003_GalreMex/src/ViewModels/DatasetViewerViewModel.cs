/*
 * Loads a dataset file through OaiDataReader, keeps its metadata and every row in memory, and
 * turns them into bindable tables and a distribution graph. LoadDataAsync sets the order of work:
 * metadata first, which fills the summary text and the column-info table, then all rows, then a
 * display table capped at MaxDisplayRows. ShowAllData reuses the cached rows and metadata to
 * rebuild the table without the cap. The graph update, which runs whenever SelectedColumnIndex
 * changes, reads the same cache. The cancellation source exists only while a load is running, and
 * CancelLoad and Dispose both read it.
 */
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.ViewModels.TransformedData.Components;
using Serilog;
using GalreMex.Infrastructure;

namespace GalreMex.ViewModels;

/// <summary>
/// DatasetViewer用のViewModel（UI のみ担当、ロジックはサービス層に委譲）
/// </summary>
public partial class DatasetViewerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Passed to both reader calls in LoadDataAsync and included in the error log when loading
    /// fails.
    /// </summary>
    private readonly string _filePath;
    private OaiDataMetadata? _metadata;
    /// <summary>
    /// Holds every row read from the file, not only the displayed ones; ShowAllData rebuilds from
    /// it and the distribution graph counts over all of it. It stays null until a load reaches the
    /// row step.
    /// </summary>
    private List<DatasetRow>? _allRows;
    /// <summary>
    /// Created at the start of each load and disposed and reset to null in that load's finally
    /// block, so CancelLoad and Dispose do nothing when no load is running.
    /// </summary>
    private CancellationTokenSource? _loadCancellationTokenSource;

    /// <summary>
    /// 一度に表示する最大行数（デフォルト: 1000）
    /// </summary>
    public int MaxDisplayRows { get; set; } = 1000;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loadingMessage = "読み込み中...";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _metadataInfo = string.Empty;

    [ObservableProperty]
    private DataTable? _columnInfoTable;

    [ObservableProperty]
    private DataTable? _dataTable;

    [ObservableProperty]
    private int _displayedRecordCount;

    /// <summary>
    /// Both this and DisplayedRecordCount feed CanShowAllData; this one raises the notification
    /// through the attribute, the other through OnDisplayedRecordCountChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanShowAllData))]
    private int _totalRecordCount;

    /// <summary>
    /// -1 means no column is selected; otherwise the value indexes _metadata.ColumnInfos, the same
    /// order as the rows of ColumnInfoTable, and every change redraws the graph.
    /// </summary>
    [ObservableProperty]
    private int _selectedColumnIndex = -1;

    /// <summary>
    /// ファイル名（表示用）
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// ウィンドウタイトル
    /// </summary>
    public string WindowTitle => $"データセットビューア - {FileName}";

    /// <summary>
    /// 全データ表示ボタンを有効化するか
    /// </summary>
    public bool CanShowAllData => DisplayedRecordCount < TotalRecordCount;

    /// <summary>
    /// 分布グラフ管理クラス
    /// </summary>
    public DistributionGraphManager DistributionGraph { get; }

    /// <summary>
    /// DatasetViewerViewModelを初期化します。
    /// </summary>
    /// <param name="filePath">読み込み元ファイルのパス。</param>
    /// <param name="themeService">グラフテーマ用のサービス。</param>
    public DatasetViewerViewModel(string filePath, IThemeService? themeService = null)
    {
        _filePath = filePath;
        FileName = Path.GetFileName(filePath);
        
        // 分布グラフ管理クラスの初期化
        DistributionGraph = new DistributionGraphManager(themeService);
    }

    /// <summary>
    /// リソースを解放します。
    /// </summary>
    public void Dispose()
    {
        // Cancels a running load; the source itself is disposed by the finally block in
        // LoadDataAsync, not here.
        _loadCancellationTokenSource?.Cancel();
        DistributionGraph.Dispose();
    }

    /// <summary>
    /// データを非同期で読み込み（サービス層に委譲）
    /// </summary>
    public async Task LoadDataAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        LoadingMessage = "ファイルを読み込み中...";
        // The token is passed only to the row read below; the metadata read runs with
        // CancellationToken.None.
        _loadCancellationTokenSource = new CancellationTokenSource();

        try
        {
            // サービス層を使用してデータを読み込み
            var reader = new OaiDataReader();
            try
            {
                // メタデータを読み込み
                LoadingMessage = "メタデータを読み込み中...";
                var metadata = await reader.ReadMetadataAsync(_filePath, CancellationToken.None);
                _metadata = metadata;
                // Fills the summary text and the column-info table before any rows exist, so both
                // stay visible even if the row read later fails or is cancelled.
                UpdateMetadataInfo();

                // データを読み込み
                LoadingMessage = "データを読み込み中...";
                _allRows = await reader.ReadAllRowsAsync(_filePath, _loadCancellationTokenSource.Token);
                // Counts every row, not only the displayed ones; it is compared with
                // DisplayedRecordCount for CanShowAllData.
                TotalRecordCount = _allRows.Count;

                // DataTableを作成（表示用）
                LoadingMessage = "テーブルを作成中...";
                CreateDataTable();

                LoadingMessage = $"読み込み完了: {TotalRecordCount:N0}件";
            }
            finally
            {
                if (reader != null)
                {
                    // 可能な場合は非同期終了処理を待つ（OaiDataReaderはIAsyncDisposableを実装）
                    await reader.DisposeAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Metadata and tables set before the cancellation stay in place; only the status text
            // changes.
            LoadingMessage = "読み込みがキャンセルされました";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "データセットの読み込みに失敗: {FilePath}", _filePath);
            // The full exception goes to the log, while the user sees the text returned by
            // UserErrorGuidance.File with the given fallback message.
            ErrorMessage = UserErrorGuidance.File(ex, "ファイルを読み込めませんでした。ファイルと設定を確認してください。");
            LoadingMessage = "読み込み失敗";
        }
        finally
        {
            // Runs on every outcome, so the loading state clears and the next load starts with a
            // fresh source.
            IsLoading = false;
            _loadCancellationTokenSource?.Dispose();
            _loadCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// メタデータ情報を更新
    /// </summary>
    private void UpdateMetadataInfo()
    {
        if (_metadata == null)
            return;

        // Granularity shows the horse-unit label only for DataGranularity.Horse; any other value
        // shows the race-unit label.
        var infoList = new List<string>
        {
            $"設定名: {_metadata.ConfigName}",
            $"作成日時: {_metadata.CreatedAt:yyyy/MM/dd HH:mm:ss}",
            $"レコード数: {_metadata.RecordCount:N0}件",
            $"データ粒度: {(_metadata.DataGranularity == DataGranularity.Horse ? "馬単位" : "レース単位")}",
            $"分析データ数: {_metadata.Columns.AnalysisData.Count}",
            $"識別子数: {_metadata.Columns.Identifiers.Count}"
        };

        MetadataInfo = string.Join("\n", infoList);
        CreateColumnInfoTable();
    }

    private Dictionary<string, string> BuildDerivedDisplayNames()
    {
        // Names come from the metadata's derived and imported feature lists; when no metadata is
        // loaded both arguments are null.
        return DatasetColumnDisplayNames.BuildUserFeatureNames(_metadata?.DerivedFeatures, _metadata?.ImportedFeatures);
    }

    private static string ResolveColumnDisplayName(
        string key,
        IReadOnlyDictionary<string, string> derivedNames)
    {
        return DatasetColumnDisplayNames.Resolve(key, derivedNames);
    }

    /// <summary>
    /// カラム情報テーブルを作成
    /// </summary>
    private void CreateColumnInfoTable()
    {
        // With no column infos the grid is cleared rather than left showing an earlier table.
        if (_metadata?.ColumnInfos == null || _metadata.ColumnInfos.Count == 0)
        {
            ColumnInfoTable = null;
            return;
        }

        var derivedDisplayNames = BuildDerivedDisplayNames();
        var table = new DataTable();
        table.Columns.Add("カラム名", typeof(string));
        table.Columns.Add("役割", typeof(string));
        table.Columns.Add("データ型", typeof(string));
        table.Columns.Add("尺度", typeof(string));
        table.Columns.Add("カーディナリティ", typeof(string));

        foreach (var info in _metadata.ColumnInfos)
        {
            var row = table.NewRow();
            // The grid shows the resolved display name, while UpdateDistributionGraph still looks
            // rows up by info.Name.
            row["カラム名"] = ResolveColumnDisplayName(info.Name, derivedDisplayNames);
            // Roles and scales without a Japanese label fall back to the enum's own name.
            row["役割"] = info.Role switch
            {
                ColumnRole.Identifier => "識別子",
                ColumnRole.Feature => "分析データ",
                _ => info.Role.ToString()
            };
            row["データ型"] = info.DataType ?? "";
            row["尺度"] = info.ScaleType switch
            {
                ScaleType.Nominal => "名義",
                ScaleType.Ordinal => "順序",
                ScaleType.Interval => "間隔",
                ScaleType.Ratio => "比例",
                _ => info.ScaleType.ToString()
            };
            // A null unique count shows as a dash; other counts use grouped digits, for example
            // 12345 becomes 12,345 in cultures that group with commas.
            row["カーディナリティ"] = info.UniqueValueCount?.ToString("N0") ?? "-";
            table.Rows.Add(row);
        }

        ColumnInfoTable = table;
    }

    /// <summary>
    /// DataTableを作成
    /// </summary>
    private void CreateDataTable()
    {
        // Without rows or metadata the grid is emptied and the displayed count reset, which also
        // updates CanShowAllData.
        if (_allRows == null || _allRows.Count == 0 || _metadata == null)
        {
            DataTable = null;
            DisplayedRecordCount = 0;
            return;
        }

        var derivedDisplayNames = BuildDerivedDisplayNames();
        var table = new DataTable();

        // 識別子カラムを追加
        foreach (var id in _metadata.Columns.Identifiers)
        {
            // Identifier columns get an ID_ prefix, so a feature with the same key gets its own
            // column.
            table.Columns.Add("ID_" + id, typeof(object));
        }

        // 特徴量カラムを追加（派生数値特徴量の列は表示名に置き換える）
        var featureColumnMap = new Dictionary<string, string>();
        foreach (var col in _metadata.Columns.AnalysisData)
        {
            // If the display name is taken, the raw key is tried, then that name with _2, _3 and
            // so on. Example: the first key resolves to Speed, and a second key named Speed also
            // resolves to Speed. The first gets Speed; the second finds both its display name and
            // its raw key taken and becomes Speed_2.
            var displayName = ResolveColumnDisplayName(col, derivedDisplayNames);
            // 同名衝突防止（極力起きないが、安全側に倒す）
            if (table.Columns.Contains(displayName))
                displayName = col;
            if (table.Columns.Contains(displayName))
            {
                int suffix = 2;
                string candidate;
                do
                {
                    candidate = $"{displayName}_{suffix++}";
                }
                while (table.Columns.Contains(candidate));
                displayName = candidate;
            }

            table.Columns.Add(displayName, typeof(object));
            // Records the final column for each key so the row loop writes each feature to the
            // column it actually got.
            featureColumnMap[col] = displayName;
        }

        // 表示する件数を制限
        var rowsToDisplay = _allRows.Take(MaxDisplayRows).ToList();
        DisplayedRecordCount = rowsToDisplay.Count;

        // 行を追加
        foreach (var row in rowsToDisplay)
        {
            var dataRow = table.NewRow();

            // 識別子を設定
            foreach (var id in _metadata.Columns.Identifiers)
            {
                // RaceId comes from the row's own property, not from the Identifiers dictionary.
                if (id == "RaceId")
                {
                    dataRow["ID_RaceId"] = row.RaceId;
                }
                else if (row.Identifiers.TryGetValue(id, out var value))
                {
                    // DataRow cells cannot hold null, so null values become DBNull.Value;
                    // identifiers missing from the row leave their cell unset.
                    dataRow["ID_" + id] = value ?? DBNull.Value;
                }
            }

            // 特徴量を設定
            foreach (var featureCol in _metadata.Columns.AnalysisData)
            {
                if (!featureColumnMap.TryGetValue(featureCol, out var displayName))
                    continue;
                // A feature absent from the row leaves its cell unset; a null value is stored as
                // DBNull.Value.
                if (row.Features.TryGetValue(featureCol, out var value))
                {
                    dataRow[displayName] = value ?? DBNull.Value;
                }
            }

            table.Rows.Add(dataRow);
        }

        // A new table is assigned each time, so the change notification carries the new column set
        // to bindings.
        DataTable = table;
    }

    /// <summary>
    /// 目的変数の列名を取得
    /// </summary>
    private static string GetTargetColumnName(TargetType targetType)
    {
        // Target types without a listed label fall back to a generic label.
        return targetType switch
        {
            TargetType.Ranking => "確定着順",
            TargetType.Top3Binary => "3着以内",
            TargetType.WinnerBinary => "1着フラグ",
            TargetType.Time => "走破タイム",
            TargetType.WinningUmaban => "勝ち馬番",
            TargetType.UmabanWinProbability => "馬番別勝率",
            TargetType.FavoriteWin => "1番人気勝利",
            TargetType.TopFavoriteFinish => "上位人気決着",
            TargetType.HighDividend => "高配当フラグ",
            _ => "目的変数"
        };
    }

    /// <summary>
    /// 読み込みをキャンセル
    /// </summary>
    [RelayCommand]
    private void CancelLoad()
    {
        // Has no effect when no load is running, because the source is null then.
        _loadCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// 全データを表示（制限を無効化）
    /// </summary>
    [RelayCommand]
    private void ShowAllData()
    {
        if (_allRows == null || _metadata == null)
            return;

        // The cap stays lifted for any later rebuild in this instance.
        MaxDisplayRows = int.MaxValue;
        CreateDataTable();
    }

    /// <summary>
    /// 表示件数が変更されたときの処理
    /// </summary>
    partial void OnDisplayedRecordCountChanged(int value)
    {
        // Needed because DisplayedRecordCount has no NotifyPropertyChangedFor attribute for
        // CanShowAllData.
        OnPropertyChanged(nameof(CanShowAllData));
    }

    /// <summary>
    /// 選択されたカラムが変更されたときの処理
    /// </summary>
    partial void OnSelectedColumnIndexChanged(int value)
    {
        UpdateDistributionGraph();
    }

    /// <summary>
    /// 分布グラフを更新
    /// </summary>
    private void UpdateDistributionGraph()
    {
        // Clears the graph when no metadata or rows are loaded, or when the index is -1 or past
        // the last column info.
        if (_metadata?.ColumnInfos == null || _allRows == null || SelectedColumnIndex < 0 || SelectedColumnIndex >= _metadata.ColumnInfos.Count)
        {
            DistributionGraph.Clear();
            return;
        }

        var colInfo = _metadata.ColumnInfos[SelectedColumnIndex];
        
        // 識別子は分布グラフを表示しない
        if (colInfo.Role == ColumnRole.Identifier)
        {
            DistributionGraph.Clear();
            return;
        }

        // Uses the raw key, which is how row feature dictionaries are keyed, not the display name
        // shown in the grid.
        var columnName = colInfo.Name;

        // カテゴリ変数の場合（ScaleType.Nominalは常に棒グラフ）
        if (colInfo.ScaleType == ScaleType.Nominal)
        {
            // Counts are taken over every loaded row, not only those shown in the grid.
            var categoryCounts = CategoryCountCalculator.ComputeCategoryCountsSorted(
                _allRows,
                new List<string> { columnName });
            
            // If the result has no entry for the column, the graph is cleared.
            if (categoryCounts.TryGetValue(columnName, out var counts))
            {
                // 棒グラフを更新（DistributionGraphManagerに委譲）
                DistributionGraph.UpdateBarChart(columnName, counts, sorted: true);
            }
            else
            {
                DistributionGraph.Clear();
            }
        }
        // 数値型の場合はヒストグラム
        else
        {
            var values = new List<double>();
            foreach (var row in _allRows)
            {
                // Missing and null values are skipped. Doubles are used as they are; any other
                // value is parsed from its string form with the current culture, so text that does
                // not parse, such as a blank, is dropped.
                if (row.Features.TryGetValue(columnName, out var value) && value != null)
                {
                    if (value is double d)
                    {
                        values.Add(d);
                    }
                    else if (double.TryParse(value.ToString(), out var parsed))
                    {
                        values.Add(parsed);
                    }
                }
            }

            // If no value could be read the graph is cleared; otherwise a 30-bin histogram is
            // drawn over all collected values.
            if (values.Count > 0)
            {
                // ヒストグラムを更新（DistributionGraphManagerに委譲）
                DistributionGraph.UpdateHistogram(columnName, values, bins: 30);
            }
            else
            {
                DistributionGraph.Clear();
            }
        }
    }
}
