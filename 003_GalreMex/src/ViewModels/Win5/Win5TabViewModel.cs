/*
 * Runs the WIN5 tab. It builds an info coordinator, a prediction runner and a realtime handler
 * over shared state objects (Session, RaceList, Optimization, Progress, AvailableDates) and gives
 * them getters and setters for its own observable properties, so those helpers read the inputs and
 * write flags back through this view model. Choosing a date bumps a generation counter and loads
 * the WIN5 info in the background. Then, on the dispatcher, the vote panel legs are rebuilt, the
 * voting gate is checked again and the selection bridge is rebound. Prediction and optimization
 * check the WIN5 feature gate first and copy a successful result into the vote panel. A model
 * catalog is created here only when none is injected, and only that one is disposed with the view
 * model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services;
using GalreMex.Services.License;
using GalreMex.Services.Prediction;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Shared;
using GalreMex.ViewModels.Win5.Components;
using Microsoft.Extensions.DependencyInjection;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5 タブの ViewModel。開催日の選択・予測と買い目の最適化・組み合わせ一覧・WIN5 投票をまとめる。
/// WIN5 は有償機能であり、予測と最適化は <see cref="IFeatureGateService.CanWin5"/>、
/// 投票は投票ゲートが閉じている間は行わない。
/// </summary>
public sealed partial class Win5TabViewModel : ObservableObject, IDisposable
{
    /// <summary>WIN5 が使えないプランのときの案内。</summary>
    public const string Win5LockedMessage = "WIN5 予想は Pro プラン限定の機能です。";

    /// <summary>
    /// One catalog serves both model selectors, the picker reload callback and the runner's
    /// has-model check.
    /// </summary>
    private readonly IModelCatalog _modelCatalog;
    /// <summary>
    /// True only when this view model created the catalog; Dispose disposes the catalog only in
    /// that case.
    /// </summary>
    private readonly bool _ownsModelCatalog;
    private readonly IDispatcher _dispatcher;
    private readonly IFeatureGateService? _featureGate;
    private readonly IWin5CombinationWindowPresenter? _combinationPresenter;
    private readonly Win5InfoCoordinator _info;
    private readonly Win5PredictionRunner _runner;
    private readonly Win5RealtimeSyncHandler _realtime;
    /// <summary>
    /// Rebound on tab activation, after a date load and after a successful prediction, and
    /// unsubscribed when the tab is hidden.
    /// </summary>
    private readonly Win5VoteSelectionBridge _selectionBridge = new();
    /// <summary>
    /// Incremented on every SelectedDate change. The runner gets only a reader for it, which uses
    /// Interlocked.Read so the 64-bit value is read whole even on 32-bit processes.
    /// </summary>
    private long _selectedDateGeneration;
    /// <summary>
    /// Shared with the helpers through lambdas and checked again in the dispatcher callback after a
    /// date load.
    /// </summary>
    private bool _disposed;

    public Win5TabViewModel(
        IWin5Service win5Service,
        IWin5OptimizationService optimizationService,
        IPredictionService predictionService,
        IRcvnSyncService rcvnSyncService,
        IModelStorageService modelStorageService,
        IDispatcher dispatcher,
        IBackgroundWorkRunner backgroundWorkRunner,
        PredictionModelSelector modelSelector,
        [FromKeyedServices("Win5NoHorseWeight")] PredictionModelSelector noHorseWeightModelSelector,
        IFeatureGateService? featureGate = null,
        IWindowFactory? windowFactory = null,
        IWin5CombinationWindowPresenter? combinationPresenter = null,
        IModelCatalog? modelCatalog = null,
        PredictionExecutionGate? executionGate = null,
        VotingGateSource? votingGateSource = null,
        IIpatVotingService? votingService = null,
        VoteHistoryStore? voteHistoryStore = null,
        AppSettings? appSettings = null)
    {
        // The WIN5 service is not stored here; it is only passed to the info coordinator, so it is
        // checked up front.
        ArgumentNullException.ThrowIfNull(win5Service);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        ModelSelector = modelSelector ?? throw new ArgumentNullException(nameof(modelSelector));
        NoHorseWeightModelSelector = noHorseWeightModelSelector ?? throw new ArgumentNullException(nameof(noHorseWeightModelSelector));
        _featureGate = featureGate;
        WindowFactory = windowFactory;
        _combinationPresenter = combinationPresenter;
        // Ownership is decided before the fallback is created, from whether a catalog was
        // injected.
        _ownsModelCatalog = modelCatalog is null;
        _modelCatalog = modelCatalog ?? new ModelCatalog(modelStorageService, dispatcher);

        // The date setter writes through the SelectedDate property, so a date the coordinator
        // picks also runs OnSelectedDateChanged and starts a load.
        _info = new Win5InfoCoordinator(
            win5Service, dispatcher, RaceList, Optimization, Session, AvailableDates,
            () => SelectedDate, date => SelectedDate = date,
            () => HasWin5Info, value => HasWin5Info = value,
            value => CarryoverDisplay = value,
            () => OnPropertyChanged(nameof(HasPredictionResult)),
            info => ShowMessageRequest?.Invoke(Win5InfoCoordinator.BuildCancelledNoticeMessage(info), Win5InfoCoordinator.CancelledNoticeTitle),
            backgroundWorkRunner,
            () => _disposed);
        // The runner gets budget, mode and target as getters, so it reads the values that are
        // current when it asks for them.
        _runner = new Win5PredictionRunner(
            predictionService, optimizationService, rcvnSyncService, dispatcher,
            ModelSelector, NoHorseWeightModelSelector, RaceList, Optimization, Progress, Session, _info,
            () => Interlocked.Read(ref _selectedDateGeneration),
            () => Budget, () => InputMode, () => TargetProbabilityPercent, () => OptimizationMode,
            () => HasPredictionResult, value => HasPredictionResult = value,
            () => HasWin5Info,
            executionGate,
            () => _modelCatalog.HasAnyModel);
        _realtime = new Win5RealtimeSyncHandler(
            rcvnSyncService, dispatcher, Session, _info, _runner, Optimization, () => HasPredictionResult, () => _disposed);

        // The gate is evaluated for the immediate-submission scope. A missing gate source counts
        // as not under maintenance, and settings come from appSettings when it was supplied.
        Voting = new Win5VotingPanelManager(
            () => VotingGateSource.Evaluate(votingGateSource, VotingGateScope.ImmediateSubmission, votingService is not null),
            votingService,
            voteHistoryStore,
            () => appSettings?.Voting,
            () => votingGateSource?.IsUnderMaintenance() ?? false,
            ShowVoteConfirmation);

        // Removed again in Dispose, so the catalog keeps no reference to a disposed view model.
        _modelCatalog.Changed += OnModelCatalogChanged;
    }

    /// <summary>メッセージ表示の要求 (本文, 題名)。</summary>
    public event Action<string, string>? ShowMessageRequest;

    public PredictionModelSelector ModelSelector { get; }

    /// <summary>馬体重未発表のレースに使うモデル。</summary>
    public PredictionModelSelector NoHorseWeightModelSelector { get; }

    public IWindowFactory? WindowFactory { get; }

    public PredictionSessionState Session { get; } = new();
    public Win5RaceListManager RaceList { get; } = new();
    public Win5OptimizationManager Optimization { get; } = new();
    public Win5ProgressTracker Progress { get; } = new();

    /// <summary>WIN5 投票の入力。</summary>
    public Win5VotingPanelManager Voting { get; }

    public ObservableCollection<string> AvailableDates { get; } = new();

    public IReadOnlyList<Win5InputModeItem> InputModes { get; } = new[]
    {
        new Win5InputModeItem(Win5OptimizationInputMode.BudgetBased, "予算"),
        new Win5InputModeItem(Win5OptimizationInputMode.TargetProbabilityBased, "目標的中確率"),
    };

    public IReadOnlyList<Win5OptimizationModeItem> OptimizationModes { get; } = new[]
    {
        new Win5OptimizationModeItem(Win5OptimizationMode.ProbabilityMaximization, "的中確率を最大化"),
        new Win5OptimizationModeItem(Win5OptimizationMode.ExpectedValueMaximization, "合成オッズを最大化"),
    };

    public IReadOnlyList<Win5SortOrderItem> SortOrders { get; } = new[]
    {
        new Win5SortOrderItem(Win5HorseSortOrder.Umaban, "馬番順"),
        new Win5SortOrderItem(Win5HorseSortOrder.WinProbability, "勝率順"),
        new Win5SortOrderItem(Win5HorseSortOrder.FinishOrder, "着順"),
    };

    [ObservableProperty]
    private string _selectedDate = string.Empty;

    [ObservableProperty]
    private bool _hasWin5Info;

    [ObservableProperty]
    private string _carryoverDisplay = "-";

    /// <summary>
    /// Both the optimization command and the combinations command depend on this flag, so each
    /// change re-queries both.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunOptimizationCommand), nameof(ShowCombinationsCommand))]
    private bool _hasPredictionResult;

    /// <summary>予算 (円)。</summary>
    [ObservableProperty]
    private int _budget = 10_000;

    /// <summary>目標的中確率 (%)。</summary>
    [ObservableProperty]
    private float _targetProbabilityPercent = 1f;

    [ObservableProperty]
    private Win5OptimizationInputMode _inputMode = Win5OptimizationInputMode.BudgetBased;

    [ObservableProperty]
    private Win5OptimizationMode _optimizationMode = Win5OptimizationMode.ProbabilityMaximization;

    [ObservableProperty]
    private Win5HorseSortOrder _selectedSortOrder = Win5HorseSortOrder.Umaban;

    /// <summary>モデルが存在するかどうか</summary>
    public bool HasAnyModel => _modelCatalog.HasAnyModel;

    /// <summary>WIN5 の予測・最適化を使えるプランか (未供給は使えない)。</summary>
    public bool CanUseWin5 => _featureGate?.CanWin5 == true;

    /// <summary>起動時: モデル一覧と WIN5 開催日を読み込む。</summary>
    public async Task InitializeAsync()
    {
        // Both selectors are filled from the same catalog list before the dates load.
        ModelSelector.LoadModels(_modelCatalog.Models);
        NoHorseWeightModelSelector.LoadModels(_modelCatalog.Models);
        await _info.LoadAvailableWin5DatesAsync();
    }

    /// <summary>データ更新後: 開催日と表示中の結果を読み直す。</summary>
    public async Task RefreshRacesAsync()
    {
        // Dates are reloaded before the results, so the current results are read again against the
        // refreshed list.
        await _info.LoadAvailableWin5DatesAsync();
        await _info.ReloadCurrentResultsIfLoadedAsync();
    }

    /// <summary>タブが表示されたとき。</summary>
    public void OnViewActivated()
    {
        // Run on every activation, so a gate, plan or model availability change made while the tab
        // was hidden shows up.
        NoHorseWeightModelSelector.RefreshRuntimeAvailability();
        Voting.RefreshGate();
        _selectionBridge.Rebind(RaceList, Voting, SelectedDate);
    }

    /// <summary>タブが隠れたとき。</summary>
    public void OnViewDeactivated() => _selectionBridge.Unsubscribe();

    /// <summary>メインモデルの選択画面の要求。</summary>
    public ModelPickerRequest CreateModelPickerRequest() => new()
    {
        Title = "WIN5 予測のモデルを選択",
        Description = "馬体重が発表済みのレースを予測するモデルです。",
        Models = ModelSelector.SavedModels,
        CurrentSelection = ModelSelector.SelectedModel,
        ReloadModels = GetAllSavedModels,
    };

    /// <summary>馬体重未発表のレース用モデルの選択画面の要求。</summary>
    public ModelPickerRequest CreateNoHorseWeightPickerRequest() => new()
    {
        Title = "馬体重未発表用モデルを選択",
        Description = "馬体重がまだ発表されていないレースを予測するモデルです (馬体重を特徴量に使わないモデル)。",
        Models = NoHorseWeightModelSelector.SavedModels,
        CurrentSelection = NoHorseWeightModelSelector.SelectedModel,
        ReloadModels = GetAllSavedModels,
        SelectionBlockReason = Win5NoHorseWeightModelRule.GetSelectionBlockReason,
    };

    /// <summary>
    /// Used as the picker's reload callback; refreshing first lets the picker see models saved
    /// since the catalog was last read.
    /// </summary>
    private IReadOnlyList<SavedModelInfo> GetAllSavedModels()
    {
        _modelCatalog.Refresh();
        return _modelCatalog.Models;
    }

    [RelayCommand]
    private void RefreshModels()
    {
        // The catalog is refreshed before the selectors read from it; OnModelCatalogChanged may
        // also run if the refresh raises Changed.
        _modelCatalog.Refresh();
        ModelSelector.RefreshModels(_modelCatalog.Models);
        NoHorseWeightModelSelector.RefreshModels(_modelCatalog.Models);
    }

    [RelayCommand]
    private async Task RunPredictionAsync()
    {
        // WIN5 is a paid feature: the attempt starts behind the gate and a guest sees its refusal.
        if (!CanUseWin5)
        {
            // The refusal is shown in the session status, and nothing runs.
            Session.StatusMessage = Win5LockedMessage;
            return;
        }
        // The vote panel is updated only when the runner reports success and a result exists. The
        // bridge is then rebound to the new selection.
        if (await _runner.RunPredictionAsync() && Optimization.Result is { } result)
        {
            Voting.ApplyOptimizationResult(result);
            _selectionBridge.Rebind(RaceList, Voting, SelectedDate);
        }
    }

    [RelayCommand(CanExecute = nameof(HasPredictionResult))]
    private async Task RunOptimizationAsync()
    {
        if (!CanUseWin5)
        {
            // Same plan check as prediction, so a direct command call cannot skip the gate.
            Session.StatusMessage = Win5LockedMessage;
            return;
        }
        // A successful result overwrites the current vote checkboxes for every loaded leg.
        if (await _runner.RunOptimizationAsync() && Optimization.Result is { } result)
        {
            Voting.ApplyOptimizationResult(result);
        }
    }

    [RelayCommand]
    private Task RefreshRealtimeDataAsync() => _realtime.RefreshRealtimeDataAsync();

    [RelayCommand]
    private Task RefreshResultsAsync() => _info.RefreshResultsAsync();

    [RelayCommand(CanExecute = nameof(HasPredictionResult))]
    private void ShowCombinations()
    {
        // Returns quietly when there is no presenter, no optimization result or no loaded WIN5
        // info.
        if (_combinationPresenter is null || Optimization.Result is not { } result || _info.Current is not { } info) return;
        // Popularity comes from the entry list of each leg, in leg order.
        var ninkiPerRace = info.Races
            .OrderBy(r => r.RaceIndex)
            .Select(r => r.Horses.Where(h => h.Ninki > 0).GroupBy(h => h.Umaban).ToDictionary(g => g.Key, g => g.First().Ninki))
            .ToList();
        // Each dictionary maps horse number to popularity. Entries with a popularity of zero or
        // less are left out, and a repeated horse number keeps its first entry, so ToDictionary
        // never sees a duplicate key.
        _combinationPresenter.Show(result, info, ninkiPerRace);
    }

    /// <summary>
    /// A null or scratched row disables the toggle, the same way scratched horses are left out of
    /// SelectedUmabans.
    /// </summary>
    private bool CanToggleWin5VoteSelection(Win5HorseDisplayItem? item) => item is not null && !item.IsScratched;

    [RelayCommand(CanExecute = nameof(CanToggleWin5VoteSelection))]
    private void ToggleWin5VoteSelection(Win5HorseDisplayItem? item)
    {
        if (item is null) return;
        // The bridge is given the race index, the horse number and the current date, so it can tie
        // the row to the matching vote leg.
        _selectionBridge.ToggleSelection(Voting, SelectedDate, item.RaceIndex, item.Umaban);
    }

    /// <summary>
    /// ShowDialog blocks until the confirmation window closes; without a window factory, the
    /// request is only logged.
    /// </summary>
    private void ShowVoteConfirmation(Win5VoteConfirmationViewModel viewModel)
    {
        if (WindowFactory is null)
        {
            Log.Warning("WIN5 投票確認を表示できません (ウィンドウファクトリー未構成)");
            return;
        }
        WindowFactory.CreateWin5VoteConfirmationWindow(viewModel).ShowDialog();
    }

    partial void OnSelectedDateChanged(string value)
    {
        // Incremented even for an empty value, so clearing the date also moves the generation on.
        Interlocked.Increment(ref _selectedDateGeneration);
        // An empty date loads nothing and leaves the vote panel as it was.
        if (string.IsNullOrEmpty(value)) return;
        // The setter does not wait for the load; it runs in the background.
        Infrastructure.TaskExtensions.SafeFireAndForget(LoadSelectedDateAsync(), nameof(Win5TabViewModel));
    }

    private async Task LoadSelectedDateAsync()
    {
        await _info.LoadWin5InfoAsync();
        // The vote panel is rebuilt on the dispatcher after the load. It is skipped when the view
        // model was disposed in the meantime or no info was loaded.
        _dispatcher.Invoke(() =>
        {
            if (_disposed || _info.Current is not { } info) return;
            // The legs must exist before the gate check and the rebind, because CanVote and the
            // bridge both work on them.
            Voting.LoadFromWin5Info(info);
            Voting.RefreshGate();
            _selectionBridge.Rebind(RaceList, Voting, SelectedDate);
        });
    }

    partial void OnSelectedSortOrderChanged(Win5HorseSortOrder value)
    {
        // The sort order is stored on the list before it is applied, so ApplySortOrder uses the
        // new value.
        RaceList.SortOrder = value;
        RaceList.ApplySortOrder();
    }

    private void OnModelCatalogChanged(object? sender, EventArgs e)
    {
        ModelSelector.RefreshModels(_modelCatalog.Models);
        NoHorseWeightModelSelector.RefreshModels(_modelCatalog.Models);
        // HasAnyModel is computed from the catalog and has no field of its own, so its change is
        // raised by hand.
        OnPropertyChanged(nameof(HasAnyModel));
    }

    public void Dispose()
    {
        // A second Dispose does nothing. The flag is set first, so helpers and the pending
        // dispatcher callback see it.
        if (_disposed) return;
        _disposed = true;
        _selectionBridge.Deactivate();
        _modelCatalog.Changed -= OnModelCatalogChanged;
        // An injected catalog belongs to someone else and is only unsubscribed, not disposed.
        if (_ownsModelCatalog) (_modelCatalog as IDisposable)?.Dispose();
        Session.DisposeFinal();
    }
}
