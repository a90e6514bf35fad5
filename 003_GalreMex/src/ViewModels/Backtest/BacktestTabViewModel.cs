/*
 * Coordinates the backtest tab. The constructor wires the injected components and subscribes to
 * catalog and property changes, and Initialize then loads models, baselines and strategies and
 * hands them to the graph. The run command generates predictions for the selected model, runs each
 * selected built-in and configured strategy over them, and records each result as a track record.
 * It then validates each selected baseline with its recommended strategy and finally rebuilds the
 * plots. Progress updates and result assignments go through the dispatcher. CanExecute and a
 * per-run CancellationTokenSource keep runs from overlapping and let Cancel stop the current one.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services;
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Settings;
using GalreMex.Services.TrackRecord;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Backtest.Components;
using Serilog;

namespace GalreMex.ViewModels.Backtest;

/// <summary>
/// バックテストタブの ViewModel。モデル選択・設定・戦略選択・進捗・結果・グラフの各コンポーネントをつなぎ、
/// 選択モデルの予測（とベースライン）に各戦略を当てて収支を集計する。
/// </summary>
public partial class BacktestTabViewModel : ObservableObject, IDisposable
{
    private readonly IBacktestService _backtestService;
    private readonly IBacktestPredictionService _predictionService;
    private readonly IBaselinePredictionService _baselineService;
    private readonly IBettingStrategyFactory _strategyFactory;
    private readonly ITrackRecordStore _trackRecordStore;
    private readonly IBacktestStrategyDialogPresenter? _strategyDialogs;
    private readonly IModelCatalog _modelCatalog;
    private readonly bool _ownsModelCatalog;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// This is non-null only while a run is in progress, so CancelBacktest does nothing between
    /// runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;

    /// <summary>モデル選択（ベースラインを含む）</summary>
    public BacktestModelSelector ModelSelector { get; }

    /// <summary>期間・賭け金などの設定</summary>
    public BacktestConfigManager Config { get; }

    /// <summary>戦略の選択と追加した戦略</summary>
    public BettingStrategySelector Strategies { get; }

    /// <summary>進捗</summary>
    public BacktestProgressTracker Progress { get; }

    /// <summary>結果</summary>
    public BacktestResultManager Results { get; }

    /// <summary>収支グラフ</summary>
    public BacktestGraphViewModel Graph { get; }

    /// <summary>モデル選択ウィンドウなどを開くためのファクトリー</summary>
    public IWindowFactory? WindowFactory { get; }

    /// <summary>
    /// This is false while a run is in progress. The generated change hook re-evaluates the run
    /// command whenever it flips.
    /// </summary>
    [ObservableProperty]
    private bool _canExecute = true;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public BacktestTabViewModel(
        IBacktestService backtestService,
        IBacktestPredictionService predictionService,
        IBaselinePredictionService baselineService,
        IBettingStrategyFactory strategyFactory,
        IModelStorageService modelStorageService,
        ITrackRecordStore trackRecordStore,
        IDispatcher dispatcher,
        BacktestModelSelector modelSelector,
        BacktestConfigManager config,
        BettingStrategySelector strategies,
        BacktestProgressTracker progress,
        BacktestResultManager results,
        Func<BacktestGraphViewModel> graphFactory,
        IBacktestStrategyDialogPresenter? strategyDialogs = null,
        IModelSelectionStore? modelSelectionStore = null,
        IWindowFactory? windowFactory = null,
        IModelCatalog? modelCatalog = null)
    {
        _backtestService = backtestService ?? throw new ArgumentNullException(nameof(backtestService));
        _predictionService = predictionService ?? throw new ArgumentNullException(nameof(predictionService));
        _baselineService = baselineService ?? throw new ArgumentNullException(nameof(baselineService));
        _strategyFactory = strategyFactory ?? throw new ArgumentNullException(nameof(strategyFactory));
        _trackRecordStore = trackRecordStore ?? throw new ArgumentNullException(nameof(trackRecordStore));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _strategyDialogs = strategyDialogs;
        ModelSelector = modelSelector;
        Config = config;
        Strategies = strategies;
        Progress = progress;
        Results = results;
        WindowFactory = windowFactory;
        // An injected catalog belongs to the caller; only one created here is disposed here.
        _ownsModelCatalog = modelCatalog is null;
        // If no catalog is injected, one is created here from the storage service, and
        // _ownsModelCatalog makes Dispose release it.
        _modelCatalog = modelCatalog ?? new ModelCatalog(modelStorageService, _dispatcher);
        // Each view model gets its own graph from the factory. Dispose disposes it.
        Graph = graphFactory();

        if (modelSelectionStore is not null)
        {
            // Selection memory is enabled only when a store is supplied, and it is kept under the
            // Backtest slot.
            ModelSelector.UseSelectionMemory(modelSelectionStore, ModelSelectionSlot.Backtest);
        }

        // These three subscriptions are undone in Dispose. Config changes share one handler with
        // the model selector.
        _modelCatalog.Changed += OnModelCatalogChanged;
        ModelSelector.PropertyChanged += OnSelectionPropertyChanged;
        Config.PropertyChanged += OnSelectionPropertyChanged;
    }

    /// <summary>予測タブと共有している全モデル一覧</summary>
    public IReadOnlyList<SavedModelInfo> GetAllSavedModels()
    {
        // The catalog is refreshed first so the list returned reflects the current storage.
        _modelCatalog.Refresh();
        return _modelCatalog.Models;
    }

    /// <summary>選択モデルの学習データ期間と検証期間の関係の注意文</summary>
    public string BoundaryNoticeMessage => CurrentBoundaryNotice.Message;

    /// <summary>検証期間が学習データ期間と重なるとき true（警告色）</summary>
    public bool IsBoundaryOverlapWarning => CurrentBoundaryNotice.Kind == BacktestBoundaryNoticeKind.InSampleOverlap;

    /// <summary>
    /// The notice is computed on every read from the selected model's training-data end date and
    /// the configured start date. It is None when no model is selected, for example in a
    /// baseline-only run.
    /// </summary>
    private BacktestBoundaryNotice CurrentBoundaryNotice => ModelSelector.SelectedModel is { } model
        ? BacktestBoundaryAdvisor.Assess(model.TrainingDataEndDate, Config.StartDate)
        : BacktestBoundaryNotice.None;

    /// <summary>モデル・ベースライン・戦略の一覧を読み込み、グラフにつなぐ。</summary>
    public void Initialize()
    {
        // Models, baselines and strategies must be loaded before the graph receives them. The
        // selectable lists are passed as snapshots, and the configured strategies are passed as
        // the collection itself.
        ModelSelector.LoadModels(_modelCatalog.Models);
        ModelSelector.LoadBaselines(_baselineService);
        Strategies.LoadStrategies(_strategyFactory);
        Graph.SetStrategies(Strategies.SelectableStrategies.ToList());
        Graph.SetConfiguredStrategies(Strategies.ConfiguredStrategies);
        Graph.SetBaselines(ModelSelector.SelectableBaselines.ToList());
    }

    /// <summary>
    /// The catalog is refreshed before the selector reloads, and the status message reports the new
    /// model count.
    /// </summary>
    [RelayCommand]
    private void RefreshModels()
    {
        _modelCatalog.Refresh();
        ModelSelector.RefreshModels(_modelCatalog.Models);
        StatusMessage = $"モデル一覧を更新しました（{ModelSelector.SavedModels.Count}件）";
    }

    /// <summary>期待値単勝戦略をダイアログで設定して追加する。</summary>
    [RelayCommand]
    private void AddExpectedValueStrategy()
    {
        // A dialog that returns nothing leaves the configured strategies unchanged, as does a
        // missing dialog presenter.
        if (_strategyDialogs?.ShowExpectedValueStrategy() is { } chosen)
        {
            Strategies.AddConfiguredStrategy(chosen.Strategy, chosen.TemplateId, chosen.Parameters);
        }
    }

    /// <summary>ケリー資金配分の期待値単勝戦略をダイアログで設定して追加する。</summary>
    [RelayCommand]
    private void AddKellyStrategy()
    {
        if (_strategyDialogs?.ShowKellyStrategy() is { } chosen)
        {
            Strategies.AddConfiguredStrategy(chosen.Strategy, chosen.TemplateId, chosen.Parameters);
        }
    }

    /// <summary>
    /// The run command needs both the idle flag and a valid configuration. Changes to either are
    /// reported through OnCanExecuteChanged and OnSelectionPropertyChanged.
    /// </summary>
    private bool CanRunBacktest() => CanExecute && Config.IsValid;

    /// <summary>
    /// 選択モデルの予測に選択戦略を当て、選択ベースラインはその推奨戦略で検証する。
    /// モデルの戦略結果は実績（トラックレコード）として記録する。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunBacktest))]
    private async Task RunBacktestAsync()
    {
        // A run needs a selected model or baseline. A baseline-only run is allowed and skips the
        // whole model section below.
        if (!ModelSelector.HasSelection)
        {
            // The message depends on whether any trained model exists at all.
            StatusMessage = _modelCatalog.HasAnyModel ? "モデルかベースラインを選択してください" : "学習済みモデルがまだありません。学習ページで学習を実行してください";
            return;
        }

        var model = ModelSelector.SelectedModel;
        // A runtime block reason stops the run only when a model is selected.
        if (model is not null && !string.IsNullOrEmpty(ModelSelector.RuntimeBlockReason))
        {
            StatusMessage = ModelSelector.RuntimeBlockReason;
            return;
        }

        var strategies = Strategies.SelectedStrategies.ToList();
        var configured = Strategies.SelectedConfiguredStrategies.ToList();
        // Strategies are required only for a model. Each baseline uses its own recommended
        // strategy instead.
        if (model is not null && strategies.Count == 0 && configured.Count == 0)
        {
            StatusMessage = "戦略を選択してください";
            return;
        }

        // The flag is cleared before the first await, so the command is disabled before a second
        // invocation can start.
        CanExecute = false;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            // Earlier progress, results, strategy and baseline results, and plots are all cleared
            // before the new run fills them.
            Progress.Start();
            Results.Clear();
            Strategies.ClearResults();
            ModelSelector.ClearBaselineResults();
            Graph.Clear();

            // Progress callbacks are marshalled onto the dispatcher. The percentage is skipped
            // when TotalRaces is 0 to avoid dividing by zero; for example, race 50 of 200 gives
            // 25.0.
            var predictionProgress = new Progress<BacktestPredictionProgress>(p => _dispatcher.Invoke(() =>
            {
                Progress.UpdateMessage(p.Message);
                if (p.TotalRaces > 0) Progress.UpdatePercentage(100.0 * p.CurrentRaceIndex / p.TotalRaces);
            }));
            var backtestProgress = new Progress<BacktestProgress>(p => _dispatcher.Invoke(() => Progress.UpdateProgress(p)));

            if (model is not null)
            {
                // An in-sample overlap is only logged. The run still goes ahead.
                if (CurrentBoundaryNotice.Kind == BacktestBoundaryNoticeKind.InSampleOverlap)
                {
                    Log.Warning("バックテスト期間が学習データ期間と重複 (in-sample): モデル={ModelName}, 学習データ境界={Boundary}, 開始日={StartDate}",
                        model.Name, model.TrainingDataEndDate, Config.StartDate);
                }

                StatusMessage = $"予測を生成中... ({model.Name})";
                var predictions = await _predictionService.GeneratePredictionsAsync(model, Config.StartDate, Config.EndDate, predictionProgress, ct);
                // On failure the method returns early, and finally still re-enables the command
                // and disposes the token source.
                if (!predictions.IsSuccess)
                {
                    StatusMessage = predictions.ErrorMessage ?? "予測の生成に失敗しました";
                    _dispatcher.Invoke(Progress.Reset);
                    return;
                }

                // The strategies run one after another over the same prediction set, and each
                // result is recorded as a track record.
                foreach (var item in strategies)
                {
                    var result = await _backtestService.RunBacktestAsync(Config.CreateConfig(item.Id), predictions.PredictionsByRaceId, backtestProgress, ct);
                    _dispatcher.Invoke(() => item.Result = result);
                    // Record handles its own failures, so a recording error does not stop the
                    // remaining strategies.
                    Record(model, result, predictions.OddsMissingRaceCount);
                }

                // Configured strategies use the overload that takes the strategy instance, with
                // the instance Id used for the config.
                foreach (var instance in configured)
                {
                    var result = await _backtestService.RunBacktestAsync(Config.CreateConfig(instance.Id), predictions.PredictionsByRaceId, instance.Strategy, backtestProgress, ct);
                    _dispatcher.Invoke(() => instance.Result = result);
                    Record(model, result, predictions.OddsMissingRaceCount);
                }

                // The summary takes the full selectable strategy list plus the skipped and
                // processed race counts from prediction generation.
                _dispatcher.Invoke(() => Results.UpdateFromMultipleResults(
                    Strategies.SelectableStrategies.ToList(), predictions.SkippedRaceCount, predictions.ProcessedRaceCount));
            }

            foreach (var baseline in ModelSelector.SelectedBaselines)
            {
                StatusMessage = $"ベースラインを検証中... ({baseline.DisplayName})";
                // When no model is selected, the filter argument is null. The ! only silences the
                // nullable warning.
                var predictions = await _baselineService.GenerateBaselinePredictionsAsync(
                    baseline.Id, model?.TrainingFilter!, Config.StartDate, Config.EndDate, Config.RandomSeed, predictionProgress, ct);
                // A baseline whose predictions fail, or that has no recommended strategy, is
                // logged and skipped, and the loop moves on to the next baseline.
                if (!predictions.IsSuccess || string.IsNullOrEmpty(baseline.RecommendedStrategyId))
                {
                    Log.Warning("ベースライン {Baseline} を検証できません: {Error}", baseline.Id, predictions.ErrorMessage);
                    continue;
                }

                var result = await _backtestService.RunBacktestAsync(Config.CreateConfig(baseline.RecommendedStrategyId), predictions.PredictionsByRaceId, backtestProgress, ct);
                // Only the summary figures and the return curve are copied into the baseline's
                // result.
                _dispatcher.Invoke(() => baseline.Result = new BaselineResult
                {
                    TotalRaces = result.TotalRaces,
                    Hits = result.Hits,
                    ReturnRate = result.ReturnRate,
                    ReturnCurve = result.ReturnCurve,
                });
            }

            // The plots are rebuilt once, after every model strategy and baseline has finished.
            _dispatcher.Invoke(() =>
            {
                Graph.RebuildPlots();
                Progress.Complete();
            });
            StatusMessage = Results.HasResult
                ? $"完了: 的中率 {Results.HitRateDisplay}・回収率 {Results.ReturnRateDisplay}"
                : "完了しました";
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the token ends the run here, and progress is reset rather than
            // completed.
            StatusMessage = "バックテストがキャンセルされました";
            _dispatcher.Invoke(Progress.Reset);
        }
        catch (Exception ex)
        {
            // Any other failure is logged in full and shown to the user as its message only.
            Log.Error(ex, "バックテスト中にエラーが発生しました");
            StatusMessage = $"エラー: {ex.Message}";
            _dispatcher.Invoke(Progress.Reset);
        }
        finally
        {
            // These steps run on every exit path, so the command becomes available again and the
            // token source is released.
            CanExecute = true;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelBacktest()
    {
        // This only signals the token. The running task stops at its next check and finishes in
        // the cancellation handler.
        _cts?.Cancel();
        StatusMessage = "キャンセル中...";
    }

    /// <summary>モデルの戦略結果を実績として記録する（記録に失敗してもバックテストは続ける）。</summary>
    private void Record(SavedModelInfo model, BacktestResult result, int oddsMissingRaceCount)
    {
        // If either date is missing, nothing is recorded.
        if (Config.StartDate is not { } start || Config.EndDate is not { } end) return;
        try
        {
            // The current local time is stored as the time of recording, together with the race
            // count that had no odds.
            _trackRecordStore.Add(TrackRecordEntry.FromBacktest(model, start, end, result, DateTime.Now, oddsMissingRaceCount));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Backtest] 実績の記録に失敗しました (モデル: {Model})", model.Name);
        }
    }

    /// <summary>
    /// When the catalog changes elsewhere, for example from the prediction tab, the selector's
    /// model list is reloaded.
    /// </summary>
    private void OnModelCatalogChanged(object? sender, EventArgs e) => ModelSelector.RefreshModels(_modelCatalog.Models);

    /// <summary>
    /// Validity changes re-evaluate the run command. Model or start-date changes raise the two
    /// boundary properties, because those are computed on read and raise no notifications of their
    /// own.
    /// </summary>
    private void OnSelectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BacktestConfigManager.IsValid):
                RunBacktestCommand.NotifyCanExecuteChanged();
                break;
            case nameof(BacktestModelSelector.SelectedModel):
            case nameof(BacktestConfigManager.StartDate):
                OnPropertyChanged(nameof(BoundaryNoticeMessage));
                OnPropertyChanged(nameof(IsBoundaryOverlapWarning));
                break;
        }
    }

    /// <summary>
    /// This generated hook re-evaluates the command each time a run starts or ends.
    /// </summary>
    partial void OnCanExecuteChanged(bool value) => RunBacktestCommand.NotifyCanExecuteChanged();

    public void Dispose()
    {
        // Repeated calls do nothing after the first one.
        if (_disposed) return;
        _disposed = true;
        ModelSelector.PropertyChanged -= OnSelectionPropertyChanged;
        Config.PropertyChanged -= OnSelectionPropertyChanged;
        _modelCatalog.Changed -= OnModelCatalogChanged;
        if (_ownsModelCatalog)
        {
            (_modelCatalog as IDisposable)?.Dispose();
        }
        // Any run still in progress is cancelled before its token source is disposed.
        _cts?.Cancel();
        _cts?.Dispose();
        Graph.Dispose();
    }
}
