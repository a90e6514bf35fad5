/*
 * Coordinates dataset generation and management for a WPF view. A generation run goes to a
 * background task, and its progress reports become percent and message properties. The outcome is
 * written to a log, and the class raises events that the view answers with message dialogs, a
 * viewer, a regenerate wizard or a folder picker. The dataset list, the selection, the directory
 * and the log text live in injected services, and this class forwards their changes as
 * property-change and command-state notifications. A file watcher reloads the list when files
 * change, but during a bulk deletion that reload is only recorded in a flag. IsGeneratingDataset
 * disables cancel-free actions such as deletion, directory changes and regeneration while a run is
 * active.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.Dataset;
using Nordatra.WpfFoundation.Services;
using Serilog;
using Nordatra.Diagnostics;

namespace GalreMex.ViewModels;

/// <summary>
/// データセット生成・管理に関連する機能を担当するマネージャークラス
/// </summary>
public partial class DatasetGenerationManager : ObservableObject, IDisposable
{
    private readonly IDatasetGenerationService _datasetGenerationService;
    private readonly IDatasetListManager _listManager;
    private readonly IDatasetFileWatcher _fileWatcher;
    private readonly IDatasetDirectoryManager _directoryManager;
    private readonly IDatasetLogService _logService;
    /// <summary>
    /// When false, the watcher is never started, retargeted or restarted: the constructor, the
    /// directory-change handler and the deletion path all check this flag.
    /// </summary>
    private readonly bool _enableFileWatcher;
    private readonly IDialogService _dialogService;
    private readonly IBulkDeletionDialogs _deletionDialogs;
    /// <summary>
    /// True for the whole of DeleteDataset, confirmation dialog included. While it is set, watcher
    /// events only raise _reloadAfterDeletion, so the list is not rebuilt mid-deletion, which would
    /// also clear SelectedDatasets.
    /// </summary>
    private bool _isDeletingDatasets;
    private bool _reloadAfterDeletion;

    #region フィールド

    /// <summary>
    /// Exists only while a run is active: it is created in GenerateDatasetAsync, then disposed and
    /// nulled in its finally block, so a cancel request while idle does nothing.
    /// </summary>
    private CancellationTokenSource? _datasetCancellationTokenSource;

    /// <summary>
    /// The generated IsGeneratingDataset property re-evaluates CanExecute of the listed commands on
    /// every change. OpenDatasetViewer is absent because its CanExecute ignores generation state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(CancelDatasetGenerationCommand),
        nameof(DeleteDatasetCommand),
        nameof(ChangeDatasetDirectoryCommand),
        nameof(ResetDatasetDirectoryCommand),
        nameof(RegenerateFromConfigCommand))]
    private bool _isGeneratingDataset;

    /// <summary>
    /// Fed from GenerationProgress.OverallProgress during a run, reset to 0 at its start and forced
    /// to 100 only on success.
    /// </summary>
    [ObservableProperty]
    private int _datasetProgressPercent;

    [ObservableProperty]
    private string _datasetProgressMessage = string.Empty;

    /// <summary>生成したデータがDB内の最新レースまでを含む場合の案内文</summary>
    internal const string FreshnessInfoMessage = "この学習データはデータベース内の最新レースまでを含んでいます。このデータで構築したモデルは、学習期間以降のレースがまだ無いため、すぐには学習期間外 (out-of-sample) のバックテストができません。新しいレースが蓄積されれば、バックテストで実力を検証できるようになります。";

    #endregion

    #region プロパティ

    /// <summary>データセット生成のログテキスト</summary>
    public string DatasetResultLog => _logService.LogText;

    /// <summary>生成されたデータセットのコレクション（_listManagerに委譲）</summary>
    public ObservableCollection<DatasetItem> Datasets => _listManager.Datasets;

    /// <summary>選択中のデータセット（_listManagerに委譲）</summary>
    public DatasetItem? SelectedDataset
    {
        // The selection is stored in the list manager. Change notification for SelectedDataset
        // comes from its SelectionChanged event (forwarded in SetupEventSubscriptions), not from
        // this setter.
        get => _listManager.SelectedDataset;
        set => _listManager.SelectedDataset = value;
    }

    /// <summary>複数削除用に選択中のデータセット（既存SelectedDatasetとは独立）</summary>
    public ObservableCollection<DatasetItem> SelectedDatasets { get; } = new();

    /// <summary>現在のデータセット保存先ディレクトリ（_directoryManagerに委譲）</summary>
    public string DatasetDirectory => _directoryManager.CurrentDirectory;

    #endregion

    #region イベント

    /// <summary>メッセージ表示要求時に発生するイベント</summary>
    public event Action<string, string>? ShowMessageRequest;

    /// <summary>データセットビューア表示要求時に発生するイベント</summary>
    public event Action<string>? ShowDatasetViewerRequest;

    /// <summary>フォルダ選択要求時に発生するイベント</summary>
    public event Func<string, string?>? RequestFolderSelection;

    /// <summary>生成完了時に発生するイベント</summary>
    public event Action? GenerationCompleted;

    /// <summary>設定から再生成ダイアログ表示要求時に発生するイベント</summary>
    public event Action<OaiDataMetadata>? ShowRegenerateWizardRequest;

    #endregion

    #region コンストラクタ

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="datasetGenerationService">データセット生成サービス</param>
    /// <param name="listManager">データセットリスト管理サービス</param>
    /// <param name="fileWatcher">ファイル監視サービス</param>
    /// <param name="directoryManager">ディレクトリ管理サービス</param>
    /// <param name="logService">ログ管理サービス</param>
    /// <param name="enableFileWatcher">ファイル監視を有効にするか（テスト用、デフォルトは true）</param>
    public DatasetGenerationManager(
        IDatasetGenerationService datasetGenerationService,
        IDatasetListManager listManager,
        IDatasetFileWatcher fileWatcher,
        IDatasetDirectoryManager directoryManager,
        IDatasetLogService logService,
        bool enableFileWatcher = true,
        IDialogService? dialogService = null,
        IBulkDeletionDialogs? deletionDialogs = null)
    {
        // The five core services are mandatory and throw ArgumentNullException when missing.
        _datasetGenerationService = datasetGenerationService ?? throw new ArgumentNullException(nameof(datasetGenerationService));
        _listManager = listManager ?? throw new ArgumentNullException(nameof(listManager));
        _fileWatcher = fileWatcher ?? throw new ArgumentNullException(nameof(fileWatcher));
        _directoryManager = directoryManager ?? throw new ArgumentNullException(nameof(directoryManager));
        _logService = logService ?? throw new ArgumentNullException(nameof(logService));
        _enableFileWatcher = enableFileWatcher;
        // The dialog services are optional. The default deletion dialogs wrap the same dialog
        // service used for error messages.
        _dialogService = dialogService ?? new DialogService();
        _deletionDialogs = deletionDialogs ?? new DialogServiceBulkDeletionDialogs(_dialogService);
        // Multi-selection changes must refresh the delete command, because CanDeleteDataset counts
        // SelectedDatasets.
        SelectedDatasets.CollectionChanged += OnSelectedDatasetsChanged;

        // サービスのイベントを購読
        SetupEventSubscriptions();

        // 初回ロード
        LoadDatasets();

        // ファイル監視を開始
        if (_enableFileWatcher)
        {
            // Subscriptions are wired before the first load, so selection events raised by that
            // load are already forwarded. The watcher then starts on the directory that was just
            // loaded.
            _fileWatcher.Start(_directoryManager.CurrentDirectory);
        }
    }

    #endregion

    #region イベント購読設定

    private void SetupEventSubscriptions()
    {
        // ファイル監視イベント
        _fileWatcher.FilesChanged += () =>
        {
            // During a deletion, only note that a reload is owed; DeleteDataset's finally block
            // decides whether to honour it.
            if (_isDeletingDatasets) { _reloadAfterDeletion = true; return; }
            LoadDatasets();
        };

        // ディレクトリ変更イベント
        _directoryManager.DirectoryChanged += OnDatasetDirectoryChanged;
        _directoryManager.PropertyChanged += OnDatasetDirectoryPropertyChanged;

        // リスト管理イベント
        _listManager.SelectionChanged += () =>
        {
            // Besides the property itself, every command whose CanExecute reads SelectedDataset is
            // refreshed here.
            OnPropertyChanged(nameof(SelectedDataset));
            DeleteDatasetCommand.NotifyCanExecuteChanged();
            OpenDatasetViewerCommand.NotifyCanExecuteChanged();
            RegenerateFromConfigCommand.NotifyCanExecuteChanged();
        };

        // ログ管理イベント
        _logService.PropertyChanged += (sender, e) =>
        {
            // Only LogText changes are relayed, since DatasetResultLog is a plain getter over it.
            if (e.PropertyName == nameof(IDatasetLogService.LogText))
            {
                OnPropertyChanged(nameof(DatasetResultLog));
            }
        };
    }

    private void OnDatasetDirectoryChanged(string oldDirectory, string newDirectory)
    {
        // ファイル監視を新しいディレクトリに切り替え
        if (_enableFileWatcher)
        {
            // The watcher is retargeted before reloading, so changes in the new folder are
            // observed from the moment its list is read.
            _fileWatcher.ChangeDirectory(newDirectory);
        }

        // データセット一覧をリロード
        LoadDatasets();

        // UIバインディング用プロパティ変更通知
        OnPropertyChanged(nameof(DatasetDirectory));
    }

    private void OnDatasetDirectoryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // DatasetDirectory is a computed getter, so it needs an explicit notification whenever the
        // manager's CurrentDirectory changes.
        if (e.PropertyName != nameof(IDatasetDirectoryManager.CurrentDirectory)) return;
        // DatasetDirectoryはCurrentDirectoryへの単純なgetter委譲なので、CurrentDirectoryの変更に合わせて通知する。
        OnPropertyChanged(nameof(DatasetDirectory));
        // CanResetDatasetDirectory reads HasCustomDirectory, which can change along with the
        // directory, so the reset command is re-evaluated here.
        ResetDatasetDirectoryCommand.NotifyCanExecuteChanged();
    }
    #endregion

    #region データセット生成

    /// <summary>
    /// データセット生成を開始（ViewModel層は状態管理とサービス呼び出しのみ担当）
    /// </summary>
    public async Task GenerateDatasetAsync(ModelConfig config)
    {
        // Re-entry guard: a second call while a run is active returns without touching progress,
        // log or token state.
        if (IsGeneratingDataset)
        {
            Log.Warning("データセット生成が既に実行中です");
            return;
        }

        // Set before the try block, so the finally block always clears it, whatever path the run
        // takes.
        IsGeneratingDataset = true;
        string? outputDirectory = null;
        string? outputFilePath = null;

        try
        {
            DatasetProgressPercent = 0;
            DatasetProgressMessage = "初期化中...";
            _logService.Clear();

            // Created before the background task starts, so CancelDatasetGeneration already has a
            // token to cancel once the command becomes executable.
            _datasetCancellationTokenSource = new CancellationTokenSource();
            // The directory is read once here, so a later directory change cannot alter where this
            // run writes.
            outputDirectory = _directoryManager.CurrentDirectory;

            // データセットディレクトリが存在することを確認
            Directory.CreateDirectory(outputDirectory);

            // ファイル名が重複していた場合、サフィックスを付けて重複回避
            // 例: 1回目は「データセット名」 → 2回目以降「データセット名 (2)」、「データセット名 (3)」...
            // これにより、同名ファイルを連続生成した際の上書き・エラーを防ぐ
            outputFilePath = GetUniqueFilePath(outputDirectory, config.Name, ".oaidata");

            AppendDatasetLog($"データセット生成を開始します: {config.Name}");
            AppendDatasetLog($"出力先: {outputFilePath}");
            AppendDatasetLog("形式: .oaidata（Parquet）");

            // 進捗報告用のIProgress
            var progress = new Progress<Services.DatasetGeneration.Models.GenerationProgress>(OnDatasetProgressUpdate);

            // Task.Runで実行してUIスレッドをブロックしない
            var result = await Task.Run(async () =>
            {
                // The Progress instance was constructed on the calling (UI) thread and captured
                // its synchronization context. Its reports therefore reach OnDatasetProgressUpdate
                // there, even though this service call runs on the thread pool.
                return await _datasetGenerationService.GenerateOaiDataAsync(
                    config,
                    outputFilePath,
                    progress,
                    _datasetCancellationTokenSource.Token);
            });

            if (result.Success)
            {
                // Both units are computed so the log can choose between them. For example,
                // 1,572,864 bytes gives 1.50 MB, while 524,288 bytes gives 0.5 MB, below 1, so it
                // shows 512.0 KB.
                var fileSizeKb = result.FileSize / 1024.0;
                var fileSizeMb = result.FileSize / (1024.0 * 1024.0);
                AppendDatasetLog($"");
                AppendDatasetLog($"=== 生成完了 ===");
                AppendDatasetLog($"処理時間: {result.ProcessingTime:hh\\:mm\\:ss}");
                AppendDatasetLog($"レコード数: {result.RecordCount:N0}件");
                AppendDatasetLog($"ファイルサイズ: {(fileSizeMb >= 1 ? $"{fileSizeMb:N2} MB" : $"{fileSizeKb:N1} KB")}");
                AppendDatasetLog($"");
                AppendDatasetLog($"出力ファイル: {Path.GetFileName(result.FilePath)}");

                // 異常データが含まれていた場合の警告
                var warningDetails = IntegrityWarningDisplay.Details(
                    result.IntegrityWarnings?.TotalRaceCount ?? 0,
                    result.IntegrityWarnings);
                // An empty string means there is nothing to report. Otherwise a blank line
                // separates the warning section from the summary.
                if (!string.IsNullOrEmpty(warningDetails))
                {
                    AppendDatasetLog("");
                    AppendDatasetLog(warningDetails);
                }

                // 除外された列があった場合に、除外理由をユーザー向けに表示
                var excludedColumnsMessage = DatasetColumnDisplayNames.DescribeExcludedColumns(
                    result.ExcludedColumns,
                    DatasetColumnDisplayNames.BuildUserFeatureNames(config.DerivedFeatures, config.ImportedFeatures));
                // The excluded-column text is shown only when the service dropped columns;
                // user-defined derived and imported feature names are passed so those columns can
                // be labelled for the user.
                if (!string.IsNullOrEmpty(excludedColumnsMessage))
                {
                    AppendDatasetLog("");
                    AppendDatasetLog(excludedColumnsMessage);
                }

                // フレッシュネス情報（生成時点でDB内の最新レース）の案内。
                // 異常データ警告とは別見出しで表示する。
                if (result.HasNoNewerRacesInDb)
                {
                    // Shown under its own blank-line break, separate from the integrity warnings,
                    // as informational text rather than an error.
                    AppendDatasetLog("");
                    AppendDatasetLog($"ℹ {FreshnessInfoMessage}");
                }

                AppendDatasetLog($"");
                AppendDatasetLog($"※ 分割・正規化・変換は学習時に行われます");

                // Percent is forced to 100 because the last progress report may have been below
                // it.
                DatasetProgressPercent = 100;
                DatasetProgressMessage = $"生成完了: {result.RecordCount:N0}件";

                // データセット一覧をリロード
                LoadDatasets();

                // Builds the dialog's trailing text from the same blocks logged above, each
                // preceded by a blank line. With no warnings and no exclusions the message ends at
                // the file name.
                var integrityNote = string.IsNullOrEmpty(warningDetails)
                    ? ""
                    : "\n\n" + warningDetails;
                // 見送られた列がある場合のみユーザー向け説明を添える
                if (!string.IsNullOrEmpty(excludedColumnsMessage))
                {
                    integrityNote += "\n\n" + excludedColumnsMessage;
                }
                ShowMessageRequest?.Invoke(
                    $"データセット生成が完了しました。\n\nレコード数: {result.RecordCount:N0}件\n出力ファイル: {Path.GetFileName(result.FilePath)}{integrityNote}",
                    "生成完了");

                // Raised only on the success path; failure, cancellation and exceptions never
                // raise it.
                GenerationCompleted?.Invoke();
            }
            else
            {
                // On failure there is no list reload and no completion event, and the percent
                // stays at its last reported value.
                AppendDatasetLog($"エラー: {result.ErrorMessage}");
                var warningDetails = IntegrityWarningDisplay.Details(
                    result.IntegrityWarnings?.TotalRaceCount ?? 0,
                    result.IntegrityWarnings);
                if (!string.IsNullOrEmpty(warningDetails))
                {
                    AppendDatasetLog(warningDetails);
                }
                var integrityNote = string.IsNullOrEmpty(warningDetails)
                    ? ""
                    : "\n\n" + warningDetails;
                DatasetProgressMessage = $"生成失敗: {result.ErrorMessage}";
                ShowMessageRequest?.Invoke(
                    $"データセット生成に失敗しました。\n\n{result.ErrorMessage}{integrityNote}",
                    "生成エラー");
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation surfaces as an exception from the service or Task.Run; a
            // result returned normally goes through the Success or failure branches instead.
            AppendDatasetLog("生成がキャンセルされました");
            DatasetProgressMessage = "キャンセルされました";
            ShowMessageRequest?.Invoke("データセット生成がキャンセルされました。", "キャンセル");
        }
        catch (Exception ex)
        {
            // Either path can still be null if the failure happened before it was assigned, so a
            // placeholder is logged. Both values are masked before logging.
            Log.Error(
                ex,
                "データセット生成中にエラーが発生しました: OutputDirectory={OutputDirectory}, " +
                "OutputFilePath={OutputFilePath}",
                SentryPiiMasker.MaskFilePath(outputDirectory ?? "(not resolved)"),
                SentryPiiMasker.MaskFilePath(outputFilePath ?? "(not resolved)"));
            // The log and the progress message share one fallback text, while the dialog below
            // uses a different generation-specific fallback.
            AppendDatasetLog(GalreMex.Infrastructure.UserErrorGuidance.File(
                ex, "ファイルを読み込めませんでした。ファイルと設定を確認してください。"));
            DatasetProgressMessage = GalreMex.Infrastructure.UserErrorGuidance.File(
                ex, "ファイルを読み込めませんでした。ファイルと設定を確認してください。");
            ShowMessageRequest?.Invoke(
                GalreMex.Infrastructure.UserErrorGuidance.File(
                    ex, "学習データを作成できませんでした。設定と保存先を確認してください。"),
                "エラー");
        }
        finally
        {
            // Clearing the flag here re-enables the dependent commands on every exit path. The
            // token source is disposed and nulled so the next run starts fresh.
            IsGeneratingDataset = false;
            _datasetCancellationTokenSource?.Dispose();
            _datasetCancellationTokenSource = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancelDatasetGeneration))]
    private void CancelDatasetGeneration()
    {
        // This only requests cancellation; the run ends when the service observes the token, and
        // the finally block of GenerateDatasetAsync then resets state.
        _datasetCancellationTokenSource?.Cancel();
        AppendDatasetLog("キャンセルを要求しています...");
        DatasetProgressMessage = "キャンセル中...";
    }

    /// <summary>
    /// Mirrors the flag rather than the token, so the command is available from the moment
    /// generation begins.
    /// </summary>
    private bool CanCancelDatasetGeneration()
    {
        // タスクの状態ではなくUI状態で判定する。
        return IsGeneratingDataset;
    }

    #endregion

    #region データセット管理

    /// <summary>
    /// データセット一覧を更新
    /// </summary>
    public void LoadDatasets()
    {
        // 一覧を取り直す前に一括選択を空にする。
        SelectedDatasets.Clear();
        // Clearing SelectedDatasets fires CollectionChanged, which refreshes the delete command.
        // The single selection is dropped too, because reloaded items replace the old instances.
        SelectedDataset = null;
        _listManager.LoadDatasets(_directoryManager.CurrentDirectory);
    }

    [RelayCommand]
    private void RefreshDatasets()
    {
        LoadDatasets();
    }

    [RelayCommand(CanExecute = nameof(CanDeleteDataset))]
    private void DeleteDataset()
    {
        // Repeats the CanExecute conditions, so a direct call during a deletion or a run does
        // nothing.
        if (_isDeletingDatasets || IsGeneratingDataset) return;
        // The multi-selection wins over the single selection. For example, with two checked items
        // and a different SelectedDataset, only the two checked items are deleted.
        var selectedItems = SelectedDatasets.Count > 0
            ? SelectedDatasets.ToArray()
            : SelectedDataset is { } selected ? [selected] : [];
        if (selectedItems.Length == 0) return;
        var directory = _directoryManager.CurrentDirectory;
        var watcherStopped = false;
        IReadOnlyList<GalreMex.Infrastructure.DeletionItemResult>? results = null;
        // Set before the confirmation dialog, so watcher events arriving while the user decides
        // are deferred as well.
        _isDeletingDatasets = true;
        DeleteDatasetCommand.NotifyCanExecuteChanged();
        try
        {
            // Returning here still runs the finally block. results stays null, so any deferred
            // reload happens there.
            if (!_deletionDialogs.Confirm(BulkDeletionMessages.Confirmation("データセット",
                selectedItems.Select(item => item.FileName).ToArray()))) return;
            // The watcher is stopped so the deletions themselves trigger no reload. watcherStopped
            // records that a restart is owed even if deletion throws.
            if (_enableFileWatcher) { _fileWatcher.Stop(); watcherStopped = true; }
            // Returns one result per item; only successful ones are logged, while the full set
            // goes to the results dialog.
            results = _listManager.DeleteDatasets(selectedItems, directory);
            SelectedDatasets.Clear();
            foreach (var item in results.Where(item => item.Result.IsSuccess))
                AppendDatasetLog("データセットを削除しました: " + item.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "データセットの一括削除を完了できませんでした: {Directory}, {FilePaths}",
                SentryPiiMasker.MaskFilePath(directory),
                selectedItems.Select(item => SentryPiiMasker.MaskFilePath(item.FilePath)).ToArray());
            _dialogService.ShowError("削除処理を完了できませんでした。一覧を更新し、残っているデータセットを確認してください。", "削除エラー");
        }
        finally
        {
            _isDeletingDatasets = false;
            // Restarted on the current directory, the same one captured for deletion, since
            // directory commands are not available from here.
            if (watcherStopped) _fileWatcher.Start(_directoryManager.CurrentDirectory);
            // A deferred reload runs only when no deletion results exist, meaning the user
            // declined or an exception occurred. After a completed deletion the flag is simply
            // dropped.
            if (results is null && _reloadAfterDeletion) LoadDatasets();
            _reloadAfterDeletion = false;
            DeleteDatasetCommand.NotifyCanExecuteChanged();
        }
        // Shown after the finally block, so the flag is already cleared and the watcher restarted
        // before the dialog opens.
        if (results is not null) _deletionDialogs.ShowResults(results);
    }

    /// <summary>
    /// Requires at least one selected item in either selection mode, and no active generation or
    /// deletion.
    /// </summary>
    private bool CanDeleteDataset() => (SelectedDatasets.Count > 0 || SelectedDataset != null)
        && !IsGeneratingDataset && !_isDeletingDatasets;

    private void OnSelectedDatasetsChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        DeleteDatasetCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// 選択中のデータセットから設定を取得して再生成ダイアログを表示
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRegenerateFromConfig))]
    private async Task RegenerateFromConfigAsync()
    {
        // The path is captured before the await, so a selection change during the read does not
        // switch files.
        var filePath = SelectedDataset?.FilePath;
        if (filePath == null) return;

        try
        {
            // A new reader is created per call, and only the metadata is read, not the data rows.
            var reader = new OaiDataReader();
            var metadata = await reader.ReadMetadataAsync(filePath);
            ShowRegenerateWizardRequest?.Invoke(metadata);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "メタデータの読み込みに失敗しました: {FilePath}",
                SentryPiiMasker.MaskFilePath(filePath));
            ShowMessageRequest?.Invoke(
                GalreMex.Infrastructure.UserErrorGuidance.File(
                    ex, "ファイルを読み込めませんでした。ファイルと設定を確認してください。"),
                "読み込みエラー");
        }
    }

    /// <summary>
    /// Regeneration opens a wizard that may start a new run, so it is blocked while one is active.
    /// </summary>
    private bool CanRegenerateFromConfig() => SelectedDataset != null && !IsGeneratingDataset;

    [RelayCommand(CanExecute = nameof(CanOpenDatasetViewer))]
    private void OpenDatasetViewer()
    {
        if (SelectedDataset == null) return;
        ShowDatasetViewerRequest?.Invoke(SelectedDataset.FilePath);
    }

    /// <summary>
    /// Viewing only reads a file, so generation state is not checked.
    /// </summary>
    private bool CanOpenDatasetViewer() => SelectedDataset != null;

    /// <summary>
    /// データセットフォルダをエクスプローラーで開く
    /// </summary>
    [RelayCommand]
    private void OpenDatasetFolder()
    {
        _directoryManager.OpenInExplorer();
    }

    [RelayCommand(CanExecute = nameof(CanChangeDatasetDirectory))]
    private void ChangeDatasetDirectory()
    {
        // With no handler, or when the user cancels, the result is null and nothing changes.
        var selectedFolder = RequestFolderSelection?.Invoke(DatasetDirectory);
        if (string.IsNullOrEmpty(selectedFolder)) return;

        // Retargeting the watcher and reloading the list are not done here; they run from
        // OnDatasetDirectoryChanged when the directory manager raises DirectoryChanged.
        if (_directoryManager.ChangeDirectory(selectedFolder))
        {
            AppendDatasetLog($"フォルダを変更しました: {selectedFolder}");
        }
        else
        {
            ShowMessageRequest?.Invoke("フォルダの変更に失敗しました。", "エラー");
        }
    }

    private bool CanChangeDatasetDirectory() => !IsGeneratingDataset;

    [RelayCommand(CanExecute = nameof(CanResetDatasetDirectory))]
    private void ResetDatasetDirectory()
    {
        // A false result is ignored without a message, unlike a failed change in
        // ChangeDatasetDirectory.
        if (_directoryManager.ResetToDefault())
        {
            AppendDatasetLog($"フォルダをデフォルトに戻しました: {_directoryManager.CurrentDirectory}");
        }
    }

    private bool CanResetDatasetDirectory() => !IsGeneratingDataset && _directoryManager.HasCustomDirectory;

    #endregion

    #region ヘルパーメソッド

    private void OnDatasetProgressUpdate(Services.DatasetGeneration.Models.GenerationProgress progress)
    {
        // OverallProgress is copied as-is; this method does no clamping.
        DatasetProgressPercent = progress.OverallProgress;

        // Phases not listed fall back to the enum member name, so new phases still display
        // something.
        var phaseName = progress.Phase switch
        {
            Services.DatasetGeneration.Models.GenerationPhase.Initializing => "初期化中",
            Services.DatasetGeneration.Models.GenerationPhase.ExtractingData => "データ抽出中",
            Services.DatasetGeneration.Models.GenerationPhase.ComputingStats => "統計情報計算中",
            Services.DatasetGeneration.Models.GenerationPhase.TransformingData => "データ変換中",
            Services.DatasetGeneration.Models.GenerationPhase.SplittingData => "データ分割中",
            Services.DatasetGeneration.Models.GenerationPhase.WritingFiles => "ファイル出力中",
            Services.DatasetGeneration.Models.GenerationPhase.Completed => "完了",
            Services.DatasetGeneration.Models.GenerationPhase.Failed => "失敗",
            _ => progress.Phase.ToString()
        };

        // For example, ExtractingData with 1234 of 50000 records gives "データ抽出中: 1,234 / 50,000",
        // with separators taken from the current culture.
        DatasetProgressMessage = $"{phaseName}: {progress.ProcessedRecords:N0} / {progress.TotalRecords:N0}";
    }

    /// <summary>
    /// データセット生成ログにメッセージを追加
    /// </summary>
    /// <param name="message">追加するメッセージ</param>
    public void AppendDatasetLog(string message)
    {
        // Appending goes through the log service, whose LogText change is relayed as
        // DatasetResultLog.
        _logService.Append(message);
    }

    /// <summary>指定ディレクトリ内でユニークなファイルパスを返す</summary>
    private static string GetUniqueFilePath(string directory, string baseName, string extension)
    {
        // The unsuffixed name is tried first and returned if no file exists there.
        var path = Path.Combine(directory, $"{baseName}{extension}");
        if (!File.Exists(path))
        {
            Log.Debug("[GetUniqueFilePath] ファイルが存在しないため、そのまま使用: {FilePath}", path);
            return path;
        }

        Log.Debug("[GetUniqueFilePath] ファイルが存在するため、サフィックスを追加: {FilePath}", path);

        // Numbering starts at 2 because the bare name counts as the first copy. For example, if
        // "A.oaidata" and "A (2).oaidata" exist, the result is "A (3).oaidata".
        for (int i = 2; ; i++)
        {
            path = Path.Combine(directory, $"{baseName} ({i}){extension}");
            if (!File.Exists(path))
            {
                Log.Debug("[GetUniqueFilePath] ユニークなファイルパスを決定: {FilePath}", path);
                return path;
            }
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// リソースを解放
    /// </summary>
    public void Dispose()
    {
        // イベント購読を解除
        _directoryManager.DirectoryChanged -= OnDatasetDirectoryChanged;
        // Detaches the named handlers so the directory manager and the selection collection no
        // longer call into this instance.
        _directoryManager.PropertyChanged -= OnDatasetDirectoryPropertyChanged;
        SelectedDatasets.CollectionChanged -= OnSelectedDatasetsChanged;

        // ファイル監視を停止
        _fileWatcher.Dispose();

        // キャンセルトークンを解放
        _datasetCancellationTokenSource?.Dispose();
    }

    #endregion
}
