/*
 * Drives the WIN5 backtest tab: it gathers a model choice and settings, runs the backtest service
 * on a worker thread, and pushes progress, partial and final results into the progress, result and
 * graph objects through the dispatcher. Collaborators come from the constructor or are created
 * when missing, and a catalog is disposed here only if this instance created it. Handlers on the
 * model selector, settings and catalog re-evaluate the run command and the in-sample boundary
 * notice whenever their inputs change. Initialize loads the catalog's models into the selector
 * after construction, and Dispose detaches the handlers.
 */
using System.ComponentModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services;
using GalreMex.Services.Backtest;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Settings;
using GalreMex.Services.Win5;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Win5Backtest.Components;
using Serilog;

namespace GalreMex.ViewModels.Win5Backtest;

/// <summary>
/// WIN5バックテストタブのViewModel
/// </summary>
public partial class Win5BacktestTabViewModel : ObservableObject, IDisposable
{
    private readonly IWin5BacktestService _backtestService;
    private readonly IModelStorageService _modelStorageService;
    private readonly IModelCatalog _modelCatalog;
    /// <summary>
    /// True only when the constructor created the catalog itself; both the constructor's failure
    /// path and Dispose use it, so a catalog passed in is never disposed here.
    /// </summary>
    private readonly bool _ownsModelCatalog;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Set only during a run: RunBacktestAsync creates it and its finally block disposes and clears
    /// it, so CancelBacktest has nothing to cancel between runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Makes a second Dispose call return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 予測タブと共有されている全モデル一覧
    /// </summary>
    public IReadOnlyList<SavedModelInfo> GetAllSavedModels()
    {
        // Refresh is called before Models is read, so each call asks the catalog to reload first.
        _modelCatalog.Refresh();
        return _modelCatalog.Models;
    }

    /// <summary>
    /// モデル選択コントローラ
    /// </summary>
    public PredictionModelSelector ModelSelector { get; }

    /// <summary>
    /// 別ウィンドウ（データ入力・予測など）を開くためのファクトリー
    /// </summary>
    public IWindowFactory? WindowFactory { get; }

    /// <summary>
    /// 設定マネージャー
    /// </summary>
    public Win5BacktestConfigManager Config { get; }

    /// <summary>
    /// 進捗マネージャー
    /// </summary>
    public Win5BacktestProgressTracker Progress { get; }

    /// <summary>
    /// 結果マネージャー
    /// </summary>
    public Win5BacktestResultManager Results { get; }

    /// <summary>
    /// グラフViewModel
    /// </summary>
    public Win5BacktestGraphViewModel Graph { get; }

    /// <summary>
    /// 選択モデルのTrainingDataEndDateと指定期間の関係に基づく警告メッセージ
    /// </summary>
    public string BoundaryNoticeMessage => CurrentBoundaryNotice.Message;

    /// <summary>
    /// 学習データ期間とin-sample重複がある場合true（警告色表示用）
    /// </summary>
    public bool IsBoundaryOverlapWarning => CurrentBoundaryNotice.Kind == BacktestBoundaryNoticeKind.InSampleOverlap;

    /// <summary>
    /// 現在の選択モデル・指定開始日に基づくノーティス
    /// </summary>
    private BacktestBoundaryNotice CurrentBoundaryNotice
    {
        get
        {
            // With no selected model there is no training end date to compare against, so no
            // notice is shown.
            if (ModelSelector.SelectedModel is null)
            {
                return BacktestBoundaryNotice.None;
            }

            // The notice is computed on every read from the model's TrainingDataEndDate and
            // Config.StartDate and is never cached, so the handlers only need to raise change
            // notifications.
            return BacktestBoundaryAdvisor.Assess(
                ModelSelector.SelectedModel.TrainingDataEndDate,
                Config.StartDate);
        }
    }

    /// <summary>
    /// ノーティスプロパティ変更を通知（ノーティス算出に影響するモデル・開始日変更のたびにバインド側へ反映）
    /// </summary>
    private void NotifyBoundaryNoticeChanged()
    {
        // Both public properties derive from the same notice, so they are always raised together.
        OnPropertyChanged(nameof(BoundaryNoticeMessage));
        OnPropertyChanged(nameof(IsBoundaryOverlapWarning));
    }

    /// <summary>
    /// Set to false for the length of a run; CanRunBacktest reads it, and its change handler
    /// re-queries the run command.
    /// </summary>
    [ObservableProperty]
    private bool _canExecute = true;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public Win5BacktestTabViewModel(
        IWin5BacktestService backtestService,
        IModelStorageService modelStorageService,
        IDispatcher dispatcher,
        IThemeService? themeService = null,
        IModelSelectionStore? modelSelectionStore = null,
        IWindowFactory? windowFactory = null,
        IModelCatalog? modelCatalog = null,
        PredictionModelSelector? modelSelector = null,
        Win5BacktestConfigManager? config = null,
        Win5BacktestProgressTracker? progress = null,
        Win5BacktestResultManager? results = null,
        Func<Win5BacktestGraphViewModel>? graphFactory = null)
    {
        this.ModelSelector = modelSelector ?? new PredictionModelSelector();
        this.Config = config ?? new Win5BacktestConfigManager();
        this.Progress = progress ?? new Win5BacktestProgressTracker();
        Results = results ?? new Win5BacktestResultManager();
        WindowFactory = windowFactory;
        _backtestService = backtestService ?? throw new ArgumentNullException(nameof(backtestService));
        _modelStorageService = modelStorageService ?? throw new ArgumentNullException(nameof(modelStorageService));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Ownership is recorded before the fallback catalog is created, so the catch block below
        // disposes only a catalog this instance made.
        _ownsModelCatalog = modelCatalog is null;
        _modelCatalog = modelCatalog ?? new ModelCatalog(_modelStorageService, _dispatcher);

        // 設定の復元（モデル選択）
        if (modelSelectionStore is not null)
        {
            ModelSelector.UseSelectionMemory(modelSelectionStore, ModelSelectionSlot.Win5Backtest);
        }

        // The graph is built before any event handler is attached, so if creation throws, the
        // half-built instance leaves no subscriptions behind, and a catalog it created is disposed
        // before the exception is rethrown.
        try
        {
            Graph = graphFactory is not null ? graphFactory.Invoke() : new Win5BacktestGraphViewModel(themeService);
        }
        catch
        {
            if (_ownsModelCatalog)
            {
                (_modelCatalog as IDisposable)?.Dispose();
            }

            throw;
        }

        // バックグラウンドチェックで新モデルが検出された場合、ドロップダウン・最新チップを自動更新
        _modelCatalog.Changed += OnModelCatalogChanged;

        // SelectedModel / IsModelUsableForPrediction 変更時に RunBacktestCommand の
        // CanExecute を再評価（通知がないとボタンが無効状態のまま残る — 復元直後のレース対策）
        ModelSelector.PropertyChanged += OnModelSelectorPropertyChanged;

        // StartDate 変更時に RunBacktestCommand の CanExecute を再評価
        Config.PropertyChanged += OnConfigPropertyChanged;
    }

    /// <summary>
    /// 初期化処理
    /// </summary>
    public void Initialize()
    {
        // Uses the catalog's current list without refreshing it; later changes arrive through
        // OnModelCatalogChanged.
        ModelSelector.LoadModels(_modelCatalog.Models);
    }

    /// <summary>
    /// モデル一覧を更新
    /// </summary>
    [RelayCommand]
    private void RefreshModels()
    {
        _modelCatalog.Refresh();
        ModelSelector.RefreshModels(_modelCatalog.Models);
        // The count is read after RefreshModels, so the message reports the list that was just
        // loaded.
        StatusMessage = $"モデル一覧を更新しました（{ModelSelector.SavedModels.Count}件）";
    }

    /// <summary>
    /// 共有モデルカタログの変更をドロップダウン・最新チップへ反映
    /// </summary>
    private void OnModelCatalogChanged(object? sender, EventArgs e)
    {
        ModelSelector.RefreshModels(_modelCatalog.Models);
        // HasAnyModel is read from the catalog, so its notification has to be raised by hand when
        // the catalog reports a change.
        OnPropertyChanged(nameof(HasAnyModel));
    }

    /// <summary>
    /// モデルが存在するかどうか
    /// </summary>
    public bool HasAnyModel => _modelCatalog.HasAnyModel;

    /// <summary>
    /// モデル未選択時のステータスメッセージ
    /// </summary>
    private string ModelNotSelectedMessage()
    {
        // Tells an empty catalog apart from a catalog that has models but no selection, so the
        // message points to the right next step.
        return !_modelCatalog.HasAnyModel
            ? "学習済みモデルがまだありません。学習ページで学習を実行してください"
            : "予測モデルを選択してください";
    }

    /// <summary>
    /// バックテストを実行
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunBacktest))]
    private async Task RunBacktestAsync()
    {
        // The command's CanExecute covers only CanExecute and Config.IsValid, so the model checks
        // happen here; each failed check sets a status message and returns before any state is
        // touched.
        if (!Config.IsValid)
        {
            StatusMessage = "設定が不完全です";
            return;
        }

        if (!ModelSelector.HasSelectedModel)
        {
            StatusMessage = ModelNotSelectedMessage();
            return;
        }

        if (!ModelSelector.IsModelUsableForPrediction)
        {
            StatusMessage = ModelSelector.SelectionBlockReason;
            return;
        }

        try
        {
            // Going through the property re-queries the command, so the button stays disabled for
            // the whole run; the finally block turns it back on.
            CanExecute = false;
            _cts = new CancellationTokenSource();

            Progress.Start();
            Results.Clear();
            Graph.Clear();

            // The null-forgiving operator relies on the HasSelectedModel check above.
            var selectedModel = ModelSelector.SelectedModel!;
            var backtestConfig = Config.BuildConfig();

            // 学習データ期間とバックテスト期間の重複 (in-sample) をログに記録
            var currentNotice = CurrentBoundaryNotice;
            // The notice is captured once before the run, so the warning log and the final status
            // note agree even if the model or start date changes mid-run.
            if (currentNotice.Kind == BacktestBoundaryNoticeKind.InSampleOverlap)
            {
                Log.Warning(
                    "WIN5バックテスト期間が学習データ期間と重複 (in-sample): " +
                    "モデル={ModelName}, 学習データ境界={TrainingDataEndDate}, 指定期間={StartDate}～{EndDate}",
                    selectedModel.Name,
                    selectedModel.TrainingDataEndDate,
                    Config.StartDate,
                    Config.EndDate);
            }

            Log.Information(
                "WIN5バックテスト開始: モデル={ModelName}, シナリオ数={ScenarioCount}",
                selectedModel.Name,
                backtestConfig.Scenarios.Count);

            StatusMessage = "WIN5バックテスト実行中... (" + selectedModel.Name + ")";

            // シナリオ行をプレースホルダーで事前作成（実行中から行を表示し、リアルタイムで埋めていく）
            _dispatcher.Invoke(() => Results.InitializeForIncrementalUpdate(backtestConfig.Scenarios));

            // Captured so the progress callback adds round results against this run's scenario
            // list.
            var scenarios = backtestConfig.Scenarios;
            // Each report is wrapped in a dispatcher call, so the progress, result and graph
            // objects are updated on the dispatcher thread while the service runs in the
            // background.
            var progressHandler = new Progress<Win5BacktestProgress>(p =>
            {
                _dispatcher.Invoke(() =>
                {
                    Progress.UpdateProgress(p);

                    // 完了済みラウンドの結果を累積ストアに加算し、集計行と累積収支グラフを即時更新する
                    if (p.CompletedRoundResults is { Count: > 0 })
                    {
                        // Rounds are added to the results as they complete, and the graph is
                        // rebuilt from a snapshot of all summaries so far; reports without
                        // completed rounds only move the progress display.
                        Results.AddRoundResults(p.CompletedRoundResults, scenarios);
                        Graph.BuildPlots(Results.Summaries.ToList());
                    }
                });
            });

            // バックテストはCPUバウンド処理のため、バックグラウンドスレッドで実行する
            var summaries = await Task.Run(
                () => _backtestService.RunBacktestAsync(backtestConfig, selectedModel, progressHandler, _cts.Token),
                _cts.Token);

            // Reached only when the service returned without throwing, so Progress.Complete is
            // never shown for a cancelled or failed run.
            _dispatcher.Invoke(() =>
            {
                Results.UpdateFromResults(summaries);
                Graph.BuildPlots(summaries);
                Progress.Complete();
            });

            // 結果サマリー
            var summaryParts = new List<string>();
            // Example: two summaries produce "A: x, B: y" joined with a comma; an empty list falls
            // through to the zero-count message below.
            foreach (var s in summaries)
            {
                summaryParts.Add($"{s.ScenarioDisplayName}: {s.ReturnRateDisplay}");
            }

            // in-sample 重複がある場合はステータスメッセージにも注意文言を付与
            var inSampleNote = currentNotice.Kind == BacktestBoundaryNoticeKind.InSampleOverlap
                ? "⚠ in-sample (学習データ重複) を含む結果 — "
                : string.Empty;

            StatusMessage = summaryParts.Count > 0
                ? $"{inSampleNote}完了: {string.Join(", ", summaryParts)}"
                : "対象回数が0件でした";
        }
        catch (OperationCanceledException)
        {
            // Progress is reset rather than completed, and the rows and graph built so far are
            // left as they are.
            StatusMessage = "WIN5バックテストがキャンセルされました";
            _dispatcher.Invoke(Progress.Reset);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WIN5バックテスト中にエラーが発生しました");
            StatusMessage = $"エラー: {ex.Message}";
            // Any other failure is logged with its exception and shown in the status text;
            // progress is reset through the dispatcher as on cancellation.
            _dispatcher.Invoke(Progress.Reset);
        }
        finally
        {
            // Runs on every path, so the command is re-enabled and the token source is released
            // even after an error; clearing the field makes a later CancelBacktest do nothing.
            CanExecute = true;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private bool CanRunBacktest()
    {
        // Re-evaluated when CanExecute changes, when Config.IsValid changes, and when the selected
        // model or its usability changes.
        return CanExecute && Config.IsValid;
    }

    /// <summary>
    /// 実行をキャンセル
    /// </summary>
    [RelayCommand]
    private void CancelBacktest()
    {
        // Only signals the token; the status text is replaced once RunBacktestAsync leaves its try
        // block.
        _cts?.Cancel();
        StatusMessage = "キャンセル中...";
    }

    private void OnModelSelectorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PredictionModelSelector.SelectedModel)
            || e.PropertyName == nameof(PredictionModelSelector.IsModelUsableForPrediction))
        {
            // Without this notification the button could stay disabled after a restored selection
            // arrives.
            RunBacktestCommand.NotifyCanExecuteChanged();
        }

        // A different model means a different TrainingDataEndDate, so the notice must be
        // recomputed.
        if (e.PropertyName == nameof(PredictionModelSelector.SelectedModel))
        {
            // モデル変更により TrainingDataEndDate が変わるため、境界ノーティスを再算出する
            NotifyBoundaryNoticeChanged();
        }
    }

    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsValid feeds CanRunBacktest, so other setting changes do not re-query the command.
        if (e.PropertyName == nameof(Win5BacktestConfigManager.IsValid))
        {
            RunBacktestCommand.NotifyCanExecuteChanged();
        }

        // StartDate is the other input to the boundary assessment, so the notice is raised again.
        if (e.PropertyName == nameof(Win5BacktestConfigManager.StartDate))
        {
            // 開始日変更時も境界ノーティス（in-sample重複）の判定が必要
            NotifyBoundaryNoticeChanged();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Handlers are detached before the catalog and graph are disposed, so no callback runs
        // against them afterwards.
        ModelSelector.PropertyChanged -= OnModelSelectorPropertyChanged;
        Config.PropertyChanged -= OnConfigPropertyChanged;
        _modelCatalog.Changed -= OnModelCatalogChanged;

        if (_ownsModelCatalog)
        {
            (_modelCatalog as IDisposable)?.Dispose();
        }

        // Signals any run still in progress before the graph is disposed.
        _cts?.Cancel();
        _cts?.Dispose();
        Graph.Dispose();

        _disposed = true;
    }

    /// <summary>
    /// CanExecute変更時にコマンドの再評価を通知
    /// </summary>
    partial void OnCanExecuteChanged(bool value)
    {
        // Keeps the button's enabled state in step with CanExecute, which CanRunBacktest reads.
        RunBacktestCommand.NotifyCanExecuteChanged();
    }
}
