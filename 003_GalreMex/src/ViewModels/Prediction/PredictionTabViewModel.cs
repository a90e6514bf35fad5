/*
 * Assembles the prediction tab. The constructor builds internal coordinators for post-processing,
 * realtime sync, running predictions, date navigation, notifications, follow-up, the today list,
 * lifecycle and start times, all around one shared PredictionSessionState and the injected
 * component managers, then subscribes to their change events. Most public members forward to those
 * coordinators, and the view model re-raises their changes as its own computed properties and
 * tab-level events. The Kelly fields are copied from settings at start and written back on each
 * edit, which also recomputes the recommended stakes. Dispose removes the handlers, cancels the
 * session and disposes the coordinators, ending with the session.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services;
using GalreMex.Services.Events;
using GalreMex.Services.License;
using GalreMex.Services.Prediction;
using GalreMex.Services.Settings;
using GalreMex.Services.Staking;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Voting;
using Serilog;

namespace GalreMex.ViewModels.Prediction;

/// <summary>
/// 予測タブの ViewModel。<c>ViewModels/Prediction/Components</c> の各部品（レース一覧・日付移動・モデル選択・
/// 予測実行・結果・進捗・リアルタイム同期・イベント通知・全レース追従・出走馬一覧）をつなぐ。
/// </summary>
public partial class PredictionTabViewModel : ObservableObject, IDisposable
{
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IModelCatalog _modelCatalog;
    private readonly bool _ownsModelCatalog;
    private readonly IFeatureGateService? _featureGate;
    private readonly StakingSettings? _stakingSettings;
    private readonly VoteHistoryStore? _voteHistoryStore;
    /// <summary>
    /// One session object is passed to nearly every coordinator built in the constructor; Dispose
    /// cancels it early and finalizes it last.
    /// </summary>
    private readonly PredictionSessionState _session = new();
    private readonly PredictionPostProcessor _post;
    private readonly RealtimeSyncCoordinator _sync;
    private readonly PredictionRunner _runner;
    private readonly RaceDateNavigator _navigator;
    private readonly PredictionFollowUpCoordinator _followUp;
    private readonly PredictionTodayListBuilder _todayList;
    private readonly PredictionWorkspaceLifecycle _lifecycle;
    private readonly PredictionRaceStartTimeResolver _startTimes;
    private readonly ManualVotingContext? _votingContext;
    /// <summary>
    /// Besides making Dispose run once, this flag is read by the realtime sync coordinator through
    /// isAutoSyncEnabled, so automatic sync stops once the tab is disposed.
    /// </summary>
    private bool _disposed;

    public PredictionModelSelector ModelSelector { get; }
    public RaceListManager RaceList { get; }
    public PredictionResultManager Results { get; }
    public PredictionProgressTracker Progress { get; }
    public ProbabilityCalibrationManager Calibration { get; }

    /// <summary>表示中の結果から共有カートへ単勝の買い目を足す</summary>
    public VotingPanelManager Voting { get; }

    /// <summary>共有カートの買い目ウィンドウ（要約と配分方式。なければ null）</summary>
    public BetSlipViewModel? BetSlip { get; }

    /// <summary>当日イベント通知とイベントログ</summary>
    public PredictionNotificationCoordinator Notifications { get; }

    /// <summary>全レース追従の状態表示</summary>
    public PredictionFollowUpStatus FollowUpStatus => _followUp.Status;

    /// <summary>別ウィンドウを開くためのファクトリー</summary>
    public IWindowFactory WindowFactory { get; }

    /// <summary>オッズ・馬体重などのリアルタイム更新が反映されたとき</summary>
    public event EventHandler? RealtimeOddsRefreshed;

    /// <summary>発走時刻一覧の参照内容（レース・結果・資金設定）が変わったとき</summary>
    public event EventHandler? RaceScheduleAccessChanged;

    /// <summary>投票の流れ（確認〜送信）が終わったとき</summary>
    public event EventHandler? VoteFlowCompleted;

    /// <summary>妙味ファインダーを開いている最中か（多重起動防止）</summary>
    public bool IsOpeningEdgeFinder { get; set; }

    /// <summary>
    /// These defaults hold only until the constructor copies the saved settings in. Any value that
    /// differs fires its change hook, which writes the value back into the settings.
    /// </summary>
    [ObservableProperty] private decimal _kellyBankroll = StakingSettings.DefaultKellyBankroll;
    [ObservableProperty] private int _kellyFractionPercent = StakingSettings.DefaultKellyFractionPercent;
    [ObservableProperty] private decimal _kellyOddsMin = StakingSettings.DefaultKellyOddsMin;
    [ObservableProperty] private decimal _kellyOddsMax = StakingSettings.DefaultKellyOddsMax;
    [ObservableProperty] private decimal _kellyMinProbabilityPercent = StakingSettings.DefaultKellyMinProbabilityPercent;
    [ObservableProperty] private decimal _kellyMinExpectedValue = StakingSettings.DefaultKellyMinExpectedValue;
    [ObservableProperty] private bool _stakingControlsExpanded;
    /// <summary>
    /// Written by the realtime sync coordinator through the setLastAutoRefreshText callback.
    /// </summary>
    [ObservableProperty] private string _lastAutoRefreshText = string.Empty;

    /// <summary>出馬表（true）と予想印（false）のどちらを見せるか</summary>
    [ObservableProperty] private bool _isEntryTableMode;

    /// <summary>予想の表で選んでいる馬（「+ 追加」で買い目に足す）</summary>
    [ObservableProperty] private HorsePredictionItem? _selectedHorse;

    /// <summary>買い目金額の計算モード（画面の選択を保つだけで、推奨額の計算には使わない）</summary>
    [ObservableProperty] private PredictionCalculationMode _selectedCalculationMode;

    /// <summary>無料出走表（画面の選択を保つだけで、推奨額の計算には使わない）</summary>
    [ObservableProperty] private bool _isBudgetOnlyEntry;

    /// <summary>資金配分の方式（画面の選択を保つだけで、推奨額は Kelly で計算する）</summary>
    [ObservableProperty] private StakingStrategyMode _stakingMode;

    /// <summary>投票操作支援へ渡した投票の流れが、まだ終わっていないか</summary>
    [ObservableProperty] private bool _hasPendingVoteFlow;

    /// <summary>投票の状態表示（投票ゲートで止まったときはゲートの理由）</summary>
    [ObservableProperty] private string _votingStatus = "投票: 未実施";

    /// <summary>
    /// Of the required parameters, only the prediction service, sync service, dispatcher and window
    /// factory are null-checked; the component managers are stored as given.
    /// </summary>
    public PredictionTabViewModel(
        IPredictionService predictionService,
        IRcvnSyncService rcvnSyncService,
        IModelStorageService modelStorageService,
        IDispatcher dispatcher,
        IWindowFactory windowFactory,
        IDeviceSelectionService deviceSelectionService,
        IDialogService dialogService,
        PredictionModelSelector modelSelector,
        RaceListManager raceList,
        PredictionResultManager results,
        PredictionProgressTracker progress,
        ProbabilityCalibrationManager calibration,
        PredictionExecutionGate? executionGate = null,
        PredictionEventHandler? eventHandler = null,
        IFeatureGateService? featureGate = null,
        AppSettings? appSettings = null,
        MaintenanceState? maintenanceState = null,
        IJvLinkAvailability? jvLinkAvailability = null,
        IModelSelectionStore? modelSelectionStore = null,
        IModelCatalog? modelCatalog = null,
        VoteHistoryStore? voteHistoryStore = null,
        ManualVotingContext? votingContext = null,
        BetSlipViewModel? betSlip = null)
    {
        ArgumentNullException.ThrowIfNull(predictionService);
        _rcvnSyncService = rcvnSyncService ?? throw new ArgumentNullException(nameof(rcvnSyncService));
        ArgumentNullException.ThrowIfNull(dispatcher);
        WindowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        ModelSelector = modelSelector;
        RaceList = raceList;
        Results = results;
        Progress = progress;
        Calibration = calibration;
        _featureGate = featureGate;
        _stakingSettings = appSettings?.Prediction;
        _voteHistoryStore = voteHistoryStore;
        // When no gate is injected, one is created here, and that same instance goes to both the
        // runner and the follow-up coordinator.
        executionGate ??= new PredictionExecutionGate();

        // Only a catalog created here is disposed here; an injected one belongs to the caller.
        _ownsModelCatalog = modelCatalog is null;
        _modelCatalog = modelCatalog ?? new ModelCatalog(modelStorageService, dispatcher);
        if (modelSelectionStore is not null)
        {
            ModelSelector.UseSelectionMemory(modelSelectionStore, ModelSelectionSlot.Prediction);
        }

        // The post-processor is built before the navigator exists, so it gets a lambda that reads
        // _navigator when called, and the null-conditional covers calls made before assignment.
        _post = new PredictionPostProcessor(
            predictionService, _rcvnSyncService, ModelSelector, RaceList, Results, Calibration,
            _featureGate, _session, () => _navigator?.AllRaces);
        // Periodic sync starts with a 5-minute interval. Its odds callback is OnOddsRefreshed,
        // which re-raises RealtimeOddsRefreshed.
        _sync = new RealtimeSyncCoordinator(
            _rcvnSyncService, dispatcher, RaceList, Results, _session, _post, maintenanceState,
            initialIntervalMinutes: 5,
            isAutoSyncEnabled: () => !_disposed,
            setLastAutoRefreshText: text => LastAutoRefreshText = text,
            onOddsRefreshed: OnOddsRefreshed,
            jvLinkAvailability);
        // Whether any model exists is asked of the catalog at each run through this lambda, so
        // models added later are seen without rebuilding the runner.
        _runner = new PredictionRunner(
            predictionService, _rcvnSyncService, dispatcher,
            ModelSelector, RaceList, Results, Progress, Calibration,
            _session, _post, _sync,
            deviceSelectionService, dialogService, executionGate,
            () => _modelCatalog.HasAnyModel);
        _navigator = new RaceDateNavigator(
            _rcvnSyncService, dispatcher, RaceList, ModelSelector, Results, Calibration, _session, _post);
        // The follow-up coordinator needs Notifications, so it is created afterwards. The
        // weight-announcement callback therefore reads _followUp lazily with a null-conditional.
        Notifications = new PredictionNotificationCoordinator(
            eventHandler, _rcvnSyncService, RaceList, ModelSelector, Results, _session,
            onWeightAnnouncement: () => _followUp?.TryRunFollowUpAutoPredictions("馬体重発表"));
        _followUp = new PredictionFollowUpCoordinator(
            _rcvnSyncService, dispatcher, RaceList, ModelSelector, Results, _session, _post, _runner,
            Notifications, executionGate);
        _todayList = new PredictionTodayListBuilder(
            _rcvnSyncService, predictionService, dispatcher, RaceList, Results, _navigator, _post, OnOddsRefreshed);
        // The lifecycle receives the navigator's refresh and its last-success flag as delegates,
        // so it always sees the navigator's current state.
        _lifecycle = new PredictionWorkspaceLifecycle(
            () => _navigator.RefreshRacesAsync(),
            () => _navigator.LastRefreshSucceeded,
            _sync, Notifications, _followUp, _session);
        _startTimes = new PredictionRaceStartTimeResolver(_rcvnSyncService, Results);
        // Dates the user picks in the race list go straight to the navigator.
        RaceList.DateSelectionRequested = _navigator.OnUserDateSelected;

        _votingContext = votingContext;
        BetSlip = betSlip;
        // Without a voting context, the panel gets a fresh cart of its own and no open action. The
        // race start-time lookup and current model name are passed as delegates.
        Voting = new VotingPanelManager(
            votingContext?.BetSlipCart ?? new BetSlipCart(),
            votingContext?.OpenBetSlip,
            _startTimes.GetRaceStartTime,
            () => ModelSelector.SelectedModel?.Name);
        // DisplayResult fills HorsePredictions after CurrentResult, so the panel follows the list itself.
        Results.HorsePredictions.CollectionChanged += OnHorsePredictionsChanged;

        // Each setter fires its On…Changed hook only when the saved value differs from the current
        // one. That hook then stores the same value back and raises the settings-changed
        // notification.
        _stakingSettings?.RefreshInto(
            v => KellyBankroll = v,
            v => KellyFractionPercent = v,
            v => KellyOddsMax = v,
            v => KellyOddsMin = v,
            v => KellyMinProbabilityPercent = v,
            v => KellyMinExpectedValue = v);
        // Called explicitly because the setting copies above may change nothing, and the results
        // still need an initial staking config.
        Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);

        // The free plan locks races outside its allowance; the plan can change while the tab is open.
        _post.ApplyRaceAccess();
        if (_featureGate is not null)
        {
            _featureGate.PropertyChanged += OnFeatureGatePropertyChanged;
        }

        // Each subscription made here is removed again in Dispose.
        _session.PropertyChanged += OnSessionPropertyChanged;
        _modelCatalog.Changed += OnModelCatalogChanged;
        Results.ResultsReplaced += OnResultsReplaced;
        RaceList.PropertyChanged += OnRaceListPropertyChanged;
        RaceList.RaceDisplayRequested += OnRaceDisplayRequested;
        Progress.PropertyChanged += OnRunStateChanged;
        Results.PropertyChanged += OnRunStateChanged;
        if (BetSlip is not null) BetSlip.PropertyChanged += OnBetSlipPropertyChanged;
        // The confirmation closing marks the end of the vote flow; a changed calibration is applied to every result at once.
        if (_votingContext is not null) _votingContext.Presenter.FlowCompleted += OnVoteConfirmationFlowCompleted;
        Calibration.CalibrationChanged += OnCalibrationChanged;
    }

    /// <summary>全レース自動予測: 入れると選べる全レースを選んで追従し（追従中は発表に合わせて自動予測する）、外すと選択を外す。</summary>
    public bool AutoPredictChecked
    {
        // The getter mirrors RaceList. The setter only selects or clears races, and the check box
        // hears the result through OnRaceListPropertyChanged.
        get => RaceList.IsFollowingAllRaces;
        set
        {
            if (value) RaceList.SelectAll();
            else RaceList.ClearSelection();
        }
    }

    /// <summary>Kelly買付: 買い目ウィンドウの配分方式を推奨賭け金比（ケリー）にする（外すと均等額）。</summary>
    public bool PurchaseByKellyButtonChecked
    {
        // Without a bet slip window this reads false and the setter does nothing. Any mode other
        // than Kelly also reads as false.
        get => BetSlip?.SelectedMode == BetSlipAllocationMode.Kelly;
        set
        {
            if (BetSlip is not null) BetSlip.SelectedMode = value ? BetSlipAllocationMode.Kelly : BetSlipAllocationMode.Equal;
        }
    }

    /// <summary>予測の状態表示</summary>
    public string PredictionStatus => _session.StatusMessage;

    /// <summary>処理中の案内</summary>
    public string LoadingMessage => Progress.Message;

    /// <summary>レース一覧の処理進捗（実行中は更新ボタンを止める）</summary>
    public PredictionProgressTracker RacesProcessingProgress => Progress;

    /// <summary>予測中で、表示できる結果がない（画面を覆って進捗を出す）</summary>
    public bool IsLoading => Progress.IsRunning && !Results.HasResult;

    /// <summary>予測中で、前の結果を表示したまま次の予測を用意している</summary>
    public bool IsPreparingNextPrediction => Progress.IsRunning && Results.HasResult;

    /// <summary>表示中の結果のモデル名</summary>
    public string? ResultModelName => Results.CurrentResult?.ModelName;

    /// <summary>資金配分（推奨額）がプランでロックされているか</summary>
    public bool IsStakingLocked => _featureGate != null && !_featureGate.CanStakingOptimization;

    /// <summary>
    /// Inverse of IsStakingLocked; when no feature gate is present, staking counts as unlocked.
    /// </summary>
    public bool IsStakingUnlocked => !IsStakingLocked;

    /// <summary>推奨額の足切り境界</summary>
    public StakingThresholds CurrentStakingThresholds =>
        new(KellyOddsMin, KellyOddsMax, KellyMinProbabilityPercent, KellyMinExpectedValue);

    /// <summary>予測タブと共有している全モデル一覧</summary>
    public IReadOnlyList<SavedModelInfo> GetAllSavedModels()
    {
        // The catalog is reloaded before each read, so the returned list reflects storage at the
        // time of the call.
        _modelCatalog.Refresh();
        return _modelCatalog.Models;
    }

    /// <summary>起動時: モデル一覧を読み込み、レース一覧を取得する。</summary>
    public async Task InitializeAsync()
    {
        // Models are loaded into the selector before the first race refresh, which may need the
        // selected model.
        ModelSelector.LoadModels(_modelCatalog.Models);
        await _navigator.RefreshRacesAsync();
    }

    /// <summary>レース一覧を取り直す（選択中の日付を保つ）。</summary>
    public Task RefreshRacesAsync() => _navigator.RefreshRacesAsync();

    /// <summary>タブ表示時: レース一覧・イベント購読・リアルタイム同期を始める。</summary>
    public Task OnNavigatedToAsync() => _lifecycle.ActivateAsync();

    /// <summary>タブ離脱時: 定期同期を止める（予測・購読は続ける）。</summary>
    public Task OnNavigatedFromAsync()
    {
        // Only the periodic sync stops here; running predictions and event subscriptions continue.
        _sync.StopPeriodicSync();
        return Task.CompletedTask;
    }

    /// <summary>選択レースを予測する。</summary>
    [RelayCommand]
    private Task PredictAsync() => _runner.RunPredictionAsync(PredictionTrigger.Manual);

    /// <summary>予測・同期を中止する。</summary>
    [RelayCommand]
    private void CancelPrediction() => _session.Cancel();

    /// <summary>レース一覧を強制的に取り直す。</summary>
    [RelayCommand]
    private async Task ForceRefreshRaceListAsync()
    {
        // The availability cache is cleared first so the refresh cannot be answered from cached
        // availability.
        _rcvnSyncService.ClearAvailabilityCache();
        await _navigator.RefreshRacesAsync();
    }

    [RelayCommand]
    private void SwitchToEntryTableMode() => IsEntryTableMode = true;

    [RelayCommand]
    private void SwitchToPredictionMode() => IsEntryTableMode = false;

    /// <summary>
    /// 投票実行: 投票ゲート（即時投票）を通れば、カートの買い目を投票操作支援（買い目ウィンドウ）へ渡す。
    /// 通らなければゲートの理由を表示して止まる。
    /// </summary>
    [RelayCommand]
    private void ExecuteVote()
    {
        // Without a voting context the command does nothing, not even updating the status text.
        if (_votingContext is null) return;
        var gate = _votingContext.EvaluateGate();
        if (!gate.IsAvailable)
        {
            // A closed gate only shows its reason; HasPendingVoteFlow keeps its previous value.
            VotingStatus = gate.DisabledReason;
            return;
        }
        // The flag stays true until NotifyVoteFlowCompleted runs, either from the presenter's
        // FlowCompleted event or from the voting panel.
        HasPendingVoteFlow = true;
        VotingStatus = "投票: 投票操作支援で確認待ち";
        _votingContext.OpenBetSlip();
    }

    [RelayCommand]
    private void RefreshModels()
    {
        _modelCatalog.Refresh();
        ModelSelector.RefreshModels(_modelCatalog.Models);
    }

    /// <summary>当日の全レースを予測して、妙味ファインダーに渡す結果を返す。</summary>
    public Task<IReadOnlyList<PredictionResult>?> FindTodayEdgeBetsAsync() => _runner.FindTodayEdgeBetsAsync();

    /// <summary>出走馬一覧（現在の結果から）</summary>
    public Task<TodayListSnapshot> BuildTodayListAsync() => _todayList.BuildTodayListAsync();

    /// <summary>出走馬一覧（同期してから）</summary>
    public Task<TodayListSnapshot> RefreshAndBuildTodayListAsync(IProgress<string> progress) => _todayList.RefreshAndBuildTodayListAsync(progress);

    /// <summary>レースの発走時刻（変更を反映）</summary>
    public DateTime? GetRaceStartTime(string raceId, PredictionResult? fallbackResult = null) => _startTimes.GetRaceStartTime(raceId, fallbackResult);

    /// <summary>レースの進行状況</summary>
    public RaceScheduleStatus? GetRaceScheduleStatus(string raceId) => _rcvnSyncService.GetRaceScheduleStatus(raceId);

    /// <summary>投票履歴（読めなければ LoadFailed）</summary>
    public VoteHistorySnapshot GetVoteHistorySnapshot()
    {
        // A missing store gives a snapshot with no entries and loadFailed false, so "no history
        // store" is kept apart from a read failure.
        if (_voteHistoryStore is null) return new VoteHistorySnapshot(null, loadFailed: false);
        try
        {
            return new VoteHistorySnapshot(_voteHistoryStore.LoadAll(), loadFailed: false);
        }
        catch (Exception ex)
        {
            // Any exception from loading is logged and turned into a snapshot with loadFailed true
            // instead of being rethrown.
            Log.Warning(ex, "[Prediction] 投票履歴を読み込めません");
            return new VoteHistorySnapshot(null, loadFailed: true);
        }
    }

    /// <summary>投票の流れが終わったことを知らせる（投票パネルから呼ぶ）。</summary>
    public void NotifyVoteFlowCompleted()
    {
        HasPendingVoteFlow = false;
        VoteFlowCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each Kelly property funnels into OnStakingChanged, passing the setter for its matching
    /// settings field.
    /// </summary>
    partial void OnKellyBankrollChanged(decimal value) => OnStakingChanged(s => s.KellyBankroll = value);
    partial void OnKellyFractionPercentChanged(int value) => OnStakingChanged(s => s.KellyFractionPercent = value);
    partial void OnKellyOddsMinChanged(decimal value) => OnStakingChanged(s => s.KellyOddsMin = value);
    partial void OnKellyOddsMaxChanged(decimal value) => OnStakingChanged(s => s.KellyOddsMax = value);
    partial void OnKellyMinProbabilityPercentChanged(decimal value) => OnStakingChanged(s => s.KellyMinProbabilityPercent = value);
    partial void OnKellyMinExpectedValueChanged(decimal value) => OnStakingChanged(s => s.KellyMinExpectedValue = value);

    /// <summary>資金設定を保存値に写し、推奨額を計算し直す。</summary>
    private void OnStakingChanged(Action<StakingSettings> store)
    {
        // Without app settings, edits affect only the current results and are not stored.
        if (_stakingSettings is not null)
        {
            store(_stakingSettings);
            _stakingSettings.RaiseStakingSettingsChanged();
        }
        // CurrentStakingThresholds is rebuilt from four of the Kelly fields on each read, so it is
        // announced by hand. RaceScheduleAccessChanged tells the start-time list that the staking
        // setup changed.
        Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
        OnPropertyChanged(nameof(CurrentStakingThresholds));
        RaceScheduleAccessChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnOddsRefreshed() => RealtimeOddsRefreshed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A replaced result set can carry another model name and other races, so both the name and the
    /// schedule view are refreshed.
    /// </summary>
    private void OnResultsReplaced(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(ResultModelName));
        RaceScheduleAccessChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PredictionSessionState.StatusMessage))
        {
            OnPropertyChanged(nameof(PredictionStatus));
        }
    }

    private void OnFeatureGatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Handlers may still arrive after the gate reference is dropped; without a gate there is
        // nothing to apply.
        if (_featureGate is null) return;
        switch (e.PropertyName)
        {
            // A plan change can lock or unlock races, so the locks are applied again to the
            // results.
            case nameof(IFeatureGateService.RaceAccess):
                _post.ApplyRaceAccess();
                RaceScheduleAccessChanged?.Invoke(this, EventArgs.Empty);
                break;
            // A change in staking permission flips both lock flags and recomputes stakes with the
            // current Kelly values.
            case nameof(IFeatureGateService.CanStakingOptimization):
                OnPropertyChanged(nameof(IsStakingLocked));
                OnPropertyChanged(nameof(IsStakingUnlocked));
                Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
                RaceScheduleAccessChanged?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>
    /// A catalog change reloads the selector with the catalog's current model list.
    /// </summary>
    private void OnModelCatalogChanged(object? sender, EventArgs e) => ModelSelector.RefreshModels(_modelCatalog.Models);

    /// <summary>
    /// Any change to the horse list rebuilds the voting panel from the current result and the whole
    /// list.
    /// </summary>
    private void OnHorsePredictionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        Voting.BuildFromResult(Results.CurrentResult, Results.HorsePredictions);

    private void OnRaceListPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RaceListManager.IsFollowingAllRaces)) OnPropertyChanged(nameof(AutoPredictChecked));
    }

    /// <summary>レース一覧で選んだレースに予測結果があれば、それを表示する。</summary>
    private void OnRaceDisplayRequested(object? sender, RaceDisplayRequestedEventArgs e) => Results.NavigateToRace(e.Item.RaceId);

    /// <summary>
    /// Only IsRunning and HasResult feed IsLoading and IsPreparingNextPrediction; other property
    /// changes from either source are ignored.
    /// </summary>
    private void OnRunStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(PredictionProgressTracker.IsRunning) or nameof(PredictionResultManager.HasResult))) return;
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsPreparingNextPrediction));
    }

    private void OnBetSlipPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Keeps the Kelly check box in step with mode changes made inside the bet slip window.
        if (e.PropertyName == nameof(BetSlipViewModel.SelectedMode)) OnPropertyChanged(nameof(PurchaseByKellyButtonChecked));
    }

    private void OnVoteConfirmationFlowCompleted(object? sender, EventArgs e) => NotifyVoteFlowCompleted();

    /// <summary>
    /// A calibration change is applied to every shown result by the post-processor.
    /// </summary>
    private void OnCalibrationChanged(object? sender, EventArgs e) => _post.ApplyCalibration();

    public void Dispose()
    {
        // Setting the flag first also makes the sync coordinator's isAutoSyncEnabled callback
        // return false from here on.
        if (_disposed) return;
        _disposed = true;
        if (_featureGate is not null) _featureGate.PropertyChanged -= OnFeatureGatePropertyChanged;
        _session.PropertyChanged -= OnSessionPropertyChanged;
        _modelCatalog.Changed -= OnModelCatalogChanged;
        Results.ResultsReplaced -= OnResultsReplaced;
        Results.HorsePredictions.CollectionChanged -= OnHorsePredictionsChanged;
        RaceList.PropertyChanged -= OnRaceListPropertyChanged;
        RaceList.RaceDisplayRequested -= OnRaceDisplayRequested;
        Progress.PropertyChanged -= OnRunStateChanged;
        Results.PropertyChanged -= OnRunStateChanged;
        if (BetSlip is not null) BetSlip.PropertyChanged -= OnBetSlipPropertyChanged;
        if (_votingContext is not null) _votingContext.Presenter.FlowCompleted -= OnVoteConfirmationFlowCompleted;
        Calibration.CalibrationChanged -= OnCalibrationChanged;
        Voting.Detach();
        // The session is cancelled before the coordinators are disposed, so work they started sees
        // the cancellation first.
        _session.Cancel();
        _lifecycle.Dispose();
        _followUp.Dispose();
        Notifications.Dispose();
        _sync.Dispose();
        // The catalog is disposed only when it was created in the constructor; an injected catalog
        // is left to the caller.
        if (_ownsModelCatalog)
        {
            (_modelCatalog as IDisposable)?.Dispose();
        }
        // DisposeFinal runs last, after every coordinator that holds the session has been
        // disposed.
        _session.DisposeFinal();
    }
}
