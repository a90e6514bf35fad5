/*
 * Runs the auto-voting tab. It holds the selected voting mode (Off, SemiAuto or FullAuto), the
 * Kelly staking inputs and the list of monitored races, and keeps them in step with a
 * VotingMonitorEngine and with a VotingWorkspace built in the constructor. Raising the mode is a
 * fixed sequence: a command calls RequestVotingModeUpgrade, which raises a confirmation event; the
 * view then calls ConfirmVotingModeActivation or CancelPendingVotingModeChange; confirming queries
 * the IPAT balance before the mode is committed, saved and followed by an immediate sync. Events
 * from the engine, workspace, model selector and feature gate all lead into RebuildMonitoredRaces
 * and property-change notifications. Generation counters make late async results and queued work
 * stand down once the mode or model selection has moved on.
 */
using GalreMex.Services;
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
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalreMex.ViewModels.Voting;

public sealed partial class AutoVotingTabViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Holds the task started by the latest ConfirmVotingModeActivation so internal callers can
    /// await the balance check; it starts completed, so awaiting it before any activation returns
    /// at once.
    /// </summary>
    internal Task VotingModeActivationTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Holds the sync started after a successful activation; it starts completed for the same
    /// reason as the activation task.
    /// </summary>
    internal Task ImmediateSyncAfterActivationTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Either injected or built from the individual services in the constructor; it is evaluated
    /// with the ModeActivation scope whenever mode availability is read.
    /// </summary>
    private readonly VotingGateSource _votingGateSource;
    private readonly VotingMonitorEngine _votingMonitorEngine;
    /// <summary>
    /// When null, every confirmed activation fails with a message and never reaches the balance
    /// query.
    /// </summary>
    private readonly IIpatVotingService? _votingService;
    private readonly IIpatCredentialStore? _credentialStore;
    private readonly IFeatureGateService? _featureGate;
    private readonly IAppContext? _appContext;
    private readonly AppSettings? _appSettings;
    /// <summary>
    /// The model to restore if the user cancels a model change made while a voting mode is on. The
    /// selector handler sets it, CancelModelChangeSelection consumes it and
    /// ConfirmModelChangeEndsVotingMode clears it.
    /// </summary>
    private SavedModelInfo? _pendingModelRevertTarget;
    /// <summary>
    /// True only while CancelModelChangeSelection writes the previous model back, so the selector
    /// handler does not treat that write as a new change needing confirmation.
    /// </summary>
    private bool _isApplyingModelSelectionChange;
    /// <summary>
    /// Bumped when a model change asks for confirmation and when one is confirmed; a revert queued
    /// by CancelModelChangeSelection captured the old value and does nothing if it no longer
    /// matches.
    /// </summary>
    private int _modelSelectionRevertGeneration;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Defaults to the workspace's own sync when the constructor gets none.
    /// </summary>
    private readonly Func<Task> _triggerImmediateSyncAsync;
    /// <summary>
    /// Defaults to a function returning true, so the post-activation sync is never skipped unless
    /// the caller supplies a check.
    /// </summary>
    private readonly Func<bool> _canTriggerImmediateSync;
    /// <summary>
    /// Set at the end of Dispose; queued dispatcher work and the awaited balance check both return
    /// early once it is set.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Within this class it is written only by CommitVotingMode, apart from the constructor loading
    /// the saved mode into the backing field.
    /// </summary>
    [ObservableProperty]
    private VotingMode _selectedVotingMode = VotingMode.Off;

    /// <summary>
    /// Kept equal to SelectedVotingMode == FullAuto and passed to the engine as its full-auto flag.
    /// </summary>
    [ObservableProperty]
    private bool _isFullAutoModeActive;

    /// <summary>
    /// True for the whole balance query; while set, the upgrade commands are disabled and Stop
    /// stays enabled.
    /// </summary>
    [ObservableProperty]
    private bool _isCheckingVotingModeActivation;

    /// <summary>
    /// The mode asked for by the last upgrade request and still awaiting confirmation; null means
    /// none, in which case confirming falls back to the current mode.
    /// </summary>
    private VotingMode? _pendingVotingModeTarget;
    /// <summary>
    /// Incremented by every CommitVotingMode. The balance check captures it before awaiting and
    /// drops its result if it changed, e.g. when Stop is pressed while the query is still running.
    /// </summary>
    private int _votingModeChangeGeneration;

    /// <summary>
    /// Cached result of loading the credential store; refreshed by RefreshIpatCredentialCache and
    /// read by ForceOffIfCredentialsIncomplete.
    /// </summary>
    private bool _hasCompleteIpatCredentials;
    /// <summary>
    /// Read by AutoPredictStatusText so the status shows syncing while the post-activation sync
    /// runs.
    /// </summary>
    private bool _isImmediateSyncInProgress;

    private readonly ManualVoteDisclaimerState? _manualVoteDisclaimerState;

    public IFeatureGateService? FeatureGate => _featureGate;
    public IWindowFactory? WindowFactory { get; }

    [RelayCommand]
    private void ToggleRaceExclusion(string? raceId)
    {
        // An empty or null id does nothing.
        if (string.IsNullOrEmpty(raceId)) return;
        var memory = _votingMonitorEngine.RaceExclusionMemory;
        // The negated current exclusion is passed on as the new exclusion flag, so the race flips:
        // an excluded race gets false and becomes included, an included one gets true.
        bool newIncluded = !memory.IsExcluded(raceId);
        memory.SetRaceExcluded(raceId, newIncluded);
        RebuildMonitoredRaces();
    }

    [RelayCommand]
    private void ToggleCourseExclusion(VotingCourseColumn? column)
    {
        if (column == null) return;
        // A null IsAllIncludedInVoting counts as false, so clicking such a column includes all of
        // its toggleable races.
        bool newIncluded = !column.IsAllIncludedInVoting.GetValueOrDefault();
        ApplyIncludedStateToColumn(column, newIncluded);
        RebuildMonitoredRaces();
    }

    [RelayCommand]
    private void IncludeAllRacesInVoting()
    {
        SetAllRacesIncluded(true);
    }

    [RelayCommand]
    private void ExcludeAllRacesFromVoting()
    {
        SetAllRacesIncluded(false);
    }

    /// <summary>
    /// Applies the same state to every column of every date section, then rebuilds once rather than
    /// once per column.
    /// </summary>
    private void SetAllRacesIncluded(bool included)
    {
        foreach (var section in Workspace.DateSections)
        {
            foreach (var column in section.Columns)
            {
                ApplyIncludedStateToColumn(column, included);
            }
        }
        RebuildMonitoredRaces();
    }

    /// <summary>
    /// Writes the negation of included as each race's exclusion flag; it does not rebuild, so
    /// callers must call RebuildMonitoredRaces afterwards.
    /// </summary>
    private void ApplyIncludedStateToColumn(VotingCourseColumn column, bool included)
    {
        var memory = _votingMonitorEngine.RaceExclusionMemory;
        foreach (var cell in column.RaceSlots)
        {
            // Empty slots in a column are skipped.
            if (cell == null) continue;
            // サマリー(Summary)が存在し、かつトグル無効の場合だけスキップする。
            // Summary が null(まだ一度も計算されていない状態)の場合はトグルする。
            if (cell.Summary != null && !cell.Summary.IsExclusionToggleEnabled) continue;
            memory.SetRaceExcluded(cell.Race.RaceId, !included);
        }
    }

    public VotingWorkspace Workspace { get; }
    public AutoVotePlanDetailViewModel PlanDetail { get; }

    [RelayCommand]
    private void ShowVotePlan(string? raceId)
    {
        // An empty id closes the plan pane instead of looking anything up.
        if (string.IsNullOrEmpty(raceId))
        {
            PlanDetail.Clear();
            return;
        }
        // Summaries are rebuilt from the engine here rather than taken from MonitoredRaces, so the
        // pane reflects the engine's current state.
        var summaries = _votingMonitorEngine.BuildMonitoredRaceSummaries();
        RefreshPlanDetail(raceId, summaries);
    }

    private void RefreshPlanDetail(string raceId, IReadOnlyList<MonitoredRaceSummary> summaries)
    {
        // Race ids match ordinally; a race missing from the summaries clears the pane.
        var summary = summaries.FirstOrDefault(s => string.Equals(s.RaceId, raceId, StringComparison.Ordinal));
        if (summary == null)
        {
            PlanDetail.Clear();
            return;
        }

        // The prediction shown is the first successful result for this race whose model name
        // equals the selected model's; with no model selected there is none.
        string? selectedModelName = Workspace.ModelSelector.SelectedModel?.Name;
        var prediction = string.IsNullOrEmpty(selectedModelName)
            ? null
            : Workspace.Results.GetAllResults().FirstOrDefault(r =>
                r.IsSuccess
                && string.Equals(r.RaceId, raceId, StringComparison.Ordinal)
                && string.Equals(r.ModelName, selectedModelName, StringComparison.Ordinal));

        // Horse rows are built only when a prediction was found; otherwise the pane gets null.
        IReadOnlyList<HorsePredictionItem>? horses = prediction != null
            ? Workspace.Results.BuildHorsePredictionItems(prediction)
            : null;

        // 確認済み予測が無い場合のディスクリプション:
        //   - Monitoring + 投票停止中: 「投票モード停止中」
        //   - Monitoring + 監視中: なし
        //   - Blocked/Completed: ステータス文言をそのまま使用する
        string? unconfirmedReason = null;
        if (summary.Status == MonitoredRaceStatus.Monitoring)
        {
            unconfirmedReason = !_votingMonitorEngine.IsVotingMonitoringActive
                ? "投票モード停止中"
                : null;
        }
        else
        {
            unconfirmedReason = summary.StatusText;
        }

        PlanDetail.Show(
            raceId,
            summary.RaceLabel,
            prediction,
            horses,
            summary.IsExclusionToggleEnabled,
            unconfirmedReason);
    }

    /// <summary>
    /// Exclusion edits made in the plan pane are pushed back into the race list and cells through
    /// the same rebuild as the grid toggles.
    /// </summary>
    private void OnPlanDetailExclusionChanged(object? sender, EventArgs e)
    {
        RebuildMonitoredRaces();
    }

    /// <summary>
    /// Raised with the requested mode; the target stays stored until ConfirmVotingModeActivation or
    /// CancelPendingVotingModeChange is called.
    /// </summary>
    public event EventHandler<VotingMode>? VotingModeActivationConfirmationRequested;
    public event EventHandler<string>? VotingModeActivationSucceeded;
    public event EventHandler<string>? VotingModeActivationFailed;
    public event EventHandler<string>? VotingModeTerminationNotificationRequested;

    /// <summary>
    /// Built fresh from the four threshold properties on each read; bankroll and fraction are
    /// passed to UpdateStakingConfig separately.
    /// </summary>
    public StakingThresholds CurrentStakingThresholds =>
        new StakingThresholds(KellyOddsMin, KellyOddsMax, KellyMinProbabilityPercent, KellyMinExpectedValue);

    /// <summary>
    /// Locked only when a gate exists and denies staking optimization; without a gate staking is
    /// never locked.
    /// </summary>
    public bool IsStakingLocked => _featureGate != null && !_featureGate.CanStakingOptimization;

    /// <summary>
    /// The settings object that SaveStakingSettings writes into, taken from AppSettings in the
    /// constructor; when it is null, saving and refreshing do nothing.
    /// </summary>
    private StakingSettings? _stakingSettings;

    /// <summary>
    /// True while RefreshStakingSettingsFromAppSettings pushes stored values into the properties;
    /// it stops the change callbacks from saving and from cross-clamping the odds pair.
    /// </summary>
    private bool _isSyncingStakingSettingsFromAppSettings;

    /// <summary>
    /// Copies all six values into the settings object, then writes the user settings file only when
    /// an app context is present; a failed write is logged and not rethrown.
    /// </summary>
    private void SaveStakingSettings()
    {
        if (_appSettings == null || _stakingSettings == null) return;
        // 設定からの取り込み中は、その値を保存先へ書き戻さない。UIから直接ユーザーが
        // 触った場合はプロパティ側のコールバックが保存する。
        if (_isSyncingStakingSettingsFromAppSettings) return;
        _stakingSettings.KellyBankroll = KellyBankroll;
        _stakingSettings.KellyFractionPercent = KellyFractionPercent;
        _stakingSettings.KellyOddsMin = KellyOddsMin;
        _stakingSettings.KellyOddsMax = KellyOddsMax;
        _stakingSettings.KellyMinProbabilityPercent = KellyMinProbabilityPercent;
        _stakingSettings.KellyMinExpectedValue = KellyMinExpectedValue;
        if (_appContext != null)
        {
            try
            {
                _appSettings.SaveUserSettingsToFile(_appContext.UserSettingsFilePath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "自動投票の推奨賭け金設定の保存に失敗しました");
            }
        }
    }

    /// <summary>
    /// Replaced by RebuildMonitoredRaces only when the new summaries differ, so bound views are not
    /// reset on every rebuild.
    /// </summary>
    public ObservableCollection<MonitoredRaceSummary> MonitoredRaces { get; }
        = new ObservableCollection<MonitoredRaceSummary>();

    /// <summary>
    /// These defaults apply only without AppSettings; otherwise the constructor overwrites them
    /// with clamped stored values.
    /// </summary>
    [ObservableProperty]
    private decimal _kellyBankroll = 100000m;

    [ObservableProperty]
    private int _kellyFractionPercent = 25; // 標準=25%(1/4 Kelly)

    [ObservableProperty]
    private decimal _kellyOddsMin;  // デフォルトは0(下限なし)

    [ObservableProperty]
    private decimal _kellyOddsMax = 999.9m; // 標準=999.9

    [ObservableProperty]
    private decimal _kellyMinProbabilityPercent;  // デフォルトは0%

    [ObservableProperty]
    private decimal _kellyMinExpectedValue = 1.0m; // 標準=1.0

    /// <summary>
    /// Only the engine and dispatcher are required; any other null argument leaves its feature
    /// absent or falls back to a default. The Kelly values are assigned to backing fields rather
    /// than properties, which skips the change callbacks; those callbacks use Workspace, which does
    /// not exist yet at that point.
    /// </summary>
    public AutoVotingTabViewModel(
        VotingMonitorEngine votingMonitorEngine,
        IRcvnSyncService rcvnSyncService,
        IPredictionService predictionService,
        IModelStorageService modelStorageService,
        IDispatcher dispatcher,
        IIpatVotingService? votingService = null,
        IIpatCredentialStore? credentialStore = null,
        IFeatureGateService? featureGate = null,
        IAppContext? appContext = null,
        AppSettings? appSettings = null,
        Func<Task>? triggerImmediateSyncAsync = null,
        Func<bool>? canTriggerImmediateSync = null,
        PredictionExecutionGate? executionGate = null,
        MaintenanceState? maintenanceState = null,
        IDeviceSelectionService? deviceSelectionService = null,
        IDialogService? dialogService = null,
        VoteHistoryStore? voteHistoryStore = null,
        Func<string?, IpatGoInstallationResult>? ipatGoInstallationDetector = null,
        IModelSelectionStore? modelSelectionStore = null,
        IWindowFactory? windowFactory = null,
        IModelCatalog? modelCatalog = null,
        IJvLinkAvailability? jvLinkAvailability = null,
        VotingGateSource? votingGateSource = null,
        ManualVoteDisclaimerState? manualVoteDisclaimerState = null)
    {
        _manualVoteDisclaimerState = manualVoteDisclaimerState;
        WindowFactory = windowFactory;
        _votingMonitorEngine = votingMonitorEngine ?? throw new ArgumentNullException(nameof(votingMonitorEngine));
        // 共有の除外メモリを明示的に渡し同一インスタンスを参照するようにする。
        PlanDetail = new AutoVotePlanDetailViewModel(_votingMonitorEngine.ExclusionMemory);
        PlanDetail.ExclusionChanged += OnPlanDetailExclusionChanged;
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _votingService = votingService;
        _credentialStore = credentialStore;
        _featureGate = featureGate;
        _appContext = appContext;
        _appSettings = appSettings;
        _canTriggerImmediateSync = canTriggerImmediateSync ?? (() => true);
        if (_appSettings != null)
        {
            _selectedVotingMode = _appSettings.Voting.Mode;
            _isFullAutoModeActive = _appSettings.Voting.Mode == VotingMode.FullAuto;

            _stakingSettings = _appSettings.EnsureAutoVotingStaking();
            // Each stored value is clamped on load, so values out of range in the settings file
            // never reach the properties.
            _kellyBankroll = StakingSettings.ClampKellyBankroll(_stakingSettings.KellyBankroll);
            _kellyFractionPercent = StakingSettings.ClampKellyFractionPercent(_stakingSettings.KellyFractionPercent);
            // The odds minimum and maximum are clamped together as a pair, Item1 being the minimum
            // and Item2 the maximum.
            var clampedOddsRange = StakingSettings.ClampKellyOddsRange(_stakingSettings.KellyOddsMin, _stakingSettings.KellyOddsMax);
            _kellyOddsMin = clampedOddsRange.Item1;
            _kellyOddsMax = clampedOddsRange.Item2;
            _kellyMinProbabilityPercent = StakingSettings.ClampKellyMinProbabilityPercent(_stakingSettings.KellyMinProbabilityPercent);
            _kellyMinExpectedValue = StakingSettings.ClampKellyMinExpectedValue(_stakingSettings.KellyMinExpectedValue);
        }
        _votingGateSource = votingGateSource ?? VotingGateSource.FromServices(
            jvLinkAvailability,
            maintenanceState,
            featureGate,
            credentialStore,
            () => appSettings?.Voting,
            ipatGoInstallationDetector);
        // Loads the credential state before the workspace and gate are read anywhere.
        RefreshIpatCredentialCache();
        Workspace = new VotingWorkspace(
            votingMonitorEngine,
            rcvnSyncService,
            predictionService,
            modelStorageService,
            dispatcher,
            executionGate,
            maintenanceState,
            deviceSelectionService,
            dialogService,
            featureGate,
            appSettings,
            votingService,
            credentialStore,
            voteHistoryStore,
            ipatGoInstallationDetector,
            modelSelectionStore,
            modelCatalog,
            jvLinkAvailability,
            _votingGateSource);
        Workspace.ModelSelector.PropertyChanged += OnWorkspaceModelSelectorPropertyChanged;
        Workspace.ModelListRefreshed += OnWorkspaceModelListRefreshed;
        // The lambda reads Workspace only when called, so the default sync always targets the
        // workspace built just above.
        _triggerImmediateSyncAsync = triggerImmediateSyncAsync ?? (() => Workspace.TriggerImmediateSyncAsync());
        // Seeds the results with the loaded staking values, since the callbacks that normally push
        // them were skipped.
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
        // Tells the engine the persisted mode so monitoring resumes in that mode on startup.
        _votingMonitorEngine.SetConfirmedMode(SelectedVotingMode != VotingMode.Off, IsFullAutoModeActive);
        _votingMonitorEngine.AutoPredictStatusChanged += OnEngineAutoPredictStatusChanged;
        _votingMonitorEngine.MonitorStatusChanged += OnEngineMonitorStatusChanged;
        _votingMonitorEngine.ConfirmedModeChanged += OnEngineConfirmedModeChanged;
        _votingMonitorEngine.AutoOffRequested += OnEngineAutoOffRequested;
        if (_featureGate != null)
        {
            _featureGate.PropertyChanged += OnFeatureGatePropertyChanged;
        }
        // Fills the race list and cells once all subscriptions are in place.
        RebuildMonitoredRaces();
    }

    /// <summary>
    /// Reacts only to SelectedModel. With a voting mode on, the change is held back: the previous
    /// model is saved for a revert, engine auto-confirmation is suppressed, the revert generation
    /// is bumped and the view is asked to confirm. The view must then call
    /// ConfirmModelChangeEndsVotingMode or CancelModelChangeSelection, which lift the suppression.
    /// With the mode Off the change is applied at once.
    /// </summary>
    private void OnWorkspaceModelSelectorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PredictionModelSelector.SelectedModel)) return;
        // Bulk swaps from a list refresh are handled by OnWorkspaceModelListRefreshed instead.
        if (Workspace.IsRefreshingModelList) return; // 一覧再取得による一括差し替え時はゲートを働かせない
        // 判定可能性は選択中の学習済みモデルの影響を受けるため、状態変化時は再評価通知する
        OnPropertyChanged(nameof(CanSelectNonOffVotingMode));
        OnPropertyChanged(nameof(IsNonOffVotingModeSelectable));
        OnPropertyChanged(nameof(VotingModeSelectionDisabledReason));
        NotifyModeCommandsCanExecuteChanged();
        // 選択の巻き戻しによる変更では、確認要求もモデル変更の適用も行わない。
        if (_isApplyingModelSelectionChange) return;
        if (SelectedVotingMode != VotingMode.Off)
        {
            _pendingModelRevertTarget = Workspace.ModelSelector.PreviousSelectedModel;
            _votingMonitorEngine.SetAutoConfirmationSuppressed(true);
            _modelSelectionRevertGeneration++;
            ModelChangeEndsVotingModeConfirmationRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        Workspace.ApplyModelChange();
        RebuildMonitoredRaces();
    }

    /// <summary>
    /// An Unchanged outcome does nothing. Any other outcome applies the new model and rebuilds;
    /// with a voting mode on, the mode is turned off and a message matching the outcome is raised,
    /// and with it off only the availability notifications are refreshed.
    /// </summary>
    private void OnWorkspaceModelListRefreshed(object? sender, ModelSelectionRefreshOutcome outcome)
    {
        if (outcome == ModelSelectionRefreshOutcome.Unchanged) return;
        Workspace.ApplyModelChange();
        RebuildMonitoredRaces();
        OnPropertyChanged(nameof(HasAnyModel));
        if (SelectedVotingMode != VotingMode.Off)
        {
            // 投票モード中は無言で投票内容を変えない。終了して案内し改めて有効化を求める
            CommitVotingMode(VotingMode.Off);
            // Any outcome other than Replaced or Restored gets the removal message.
            string message = outcome switch
            {
                ModelSelectionRefreshOutcome.Replaced =>
                    "投票モデルが上書き保存されたため、投票モードを終了しました。内容を確認のうえ改めて有効化してください。",
                ModelSelectionRefreshOutcome.Restored =>
                    "前回選択していた投票モデルが一覧に戻り選択が切り替わったため、投票モードを終了しました。内容を確認のうえ改めて有効化してください。",
                _ => "選択中の投票モデルが一覧から削除されたため、投票モードを終了しました。",
            };
            VotingModeTerminationNotificationRequested?.Invoke(this, message);
        }
        else
        {
            OnPropertyChanged(nameof(CanSelectNonOffVotingMode));
            OnPropertyChanged(nameof(IsNonOffVotingModeSelectable));
            OnPropertyChanged(nameof(VotingModeSelectionDisabledReason));
            NotifyModeCommandsCanExecuteChanged();
        }
    }

    /// <summary>
    /// Raised when the model changes while a voting mode is on.
    /// </summary>
    public event EventHandler? ModelChangeEndsVotingModeConfirmationRequested;

    /// <summary>
    /// Applies a held-back model change and turns the voting mode off. The generation bump cancels
    /// any revert still queued from an earlier cancel.
    /// </summary>
    public void ConfirmModelChangeEndsVotingMode()
    {
        _modelSelectionRevertGeneration++; // 保留中の巻き戻し要求も無効にする
        _votingMonitorEngine.SetAutoConfirmationSuppressed(false);
        Workspace.ApplyModelChange();
        RebuildMonitoredRaces();
        if (SelectedVotingMode != VotingMode.Off)
        {
            CommitVotingMode(VotingMode.Off);
        }
        _pendingModelRevertTarget = null;
    }

    /// <summary>
    /// Captures the generation and target, then queues the revert on the dispatcher. The revert is
    /// skipped if the object was disposed or another model change or confirmation bumped the
    /// generation first; a null target clears the selection. Auto-confirmation suppression is
    /// lifted only if the revert runs.
    /// </summary>
    public void CancelModelChangeSelection()
    {
        int myGeneration = _modelSelectionRevertGeneration;
        var targetModel = _pendingModelRevertTarget;
        _pendingModelRevertTarget = null;
        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed || _modelSelectionRevertGeneration != myGeneration) return;
            _isApplyingModelSelectionChange = true;
            try
            {
                Workspace.ModelSelector.SelectedModel = targetModel;
            }
            finally
            {
                _isApplyingModelSelectionChange = false;
            }
            _votingMonitorEngine.SetAutoConfirmationSuppressed(false);
        });
    }

    /// <summary>
    /// The voting-permission change is queued with BeginInvoke, while race access and staking
    /// changes run synchronously through Invoke.
    /// </summary>
    private void OnFeatureGatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IFeatureGateService.CanSemiAutoVoting))
        {
            _dispatcher.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(CanSelectNonOffVotingMode));
                OnPropertyChanged(nameof(IsNonOffVotingModeSelectable));
                OnPropertyChanged(nameof(VotingModeSelectionDisabledReason));
                NotifyModeCommandsCanExecuteChanged();

                // 投票可能フラグがfalseになった場合: 投票モードを強制OFF。
                // サーバー不達の場合（IsServerUnavailable=true）は強制OFFしない。
                // IsSignedOut=trueの場合のみ「ログアウト」文言を使う。
                if (_featureGate?.CanSemiAutoVoting != true
                    && _featureGate?.IsServerUnavailable != true
                    && SelectedVotingMode != VotingMode.Off)
                {
                    CommitVotingMode(VotingMode.Off);
                    string reason = _featureGate?.IsSignedOut == true
                        ? "ログインが解除されたため、投票モードを終了しました。再開する場合は、ログインしてから改めて操作してください。"
                        : "Pro権限が失効したため、投票モードを終了しました。再度有効化する場合は改めて操作してください。";
                    VotingModeTerminationNotificationRequested?.Invoke(this, reason);
                }
            });
        }
        else if (e.PropertyName == nameof(IFeatureGateService.RaceAccess))
        {
            // Race access changes which races the workspace shows, so the list is rebuilt straight
            // after.
            _dispatcher.Invoke(() =>
            {
                Workspace.ApplyRaceAccess();
                RebuildMonitoredRaces();
            });
        }
        else if (e.PropertyName == nameof(IFeatureGateService.CanStakingOptimization))
        {
            _dispatcher.Invoke(() => Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds));
        }
    }

    /// <summary>
    /// Credentials are refreshed first so the force-off check sees the current store, then staking
    /// values are reloaded and the list rebuilt.
    /// </summary>
    public void OnNavigatedTo()
    {
        RefreshIpatCredentialCache();
        ForceOffIfCredentialsIncomplete();
        RefreshStakingSettingsFromAppSettings();
        RebuildMonitoredRaces();
    }

    /// <summary>
    /// The guard flag means the callbacks only clamp each value and push it to the results, with no
    /// save and no clamping of min against max. Setting a property to its current value raises no
    /// callback.
    /// </summary>
    private void RefreshStakingSettingsFromAppSettings()
    {
        if (_stakingSettings == null) return;
        // 再入を防ぐ。取り込み中はコールバック(OnKelly*Changed)側で保存しない。
        if (_isSyncingStakingSettingsFromAppSettings) return;
        _isSyncingStakingSettingsFromAppSettings = true;
        try
        {
            _stakingSettings.RefreshInto(
                v => KellyBankroll = v,
                v => KellyFractionPercent = v,
                v => KellyOddsMax = v,
                v => KellyOddsMin = v,
                v => KellyMinProbabilityPercent = v,
                v => KellyMinExpectedValue = v);
        }
        finally
        {
            _isSyncingStakingSettingsFromAppSettings = false;
        }
    }

    public Task InitializeAsync() => Workspace.InitializeAsync();
    public Task RefreshRacesAsync() => Workspace.RefreshRacesAsync();

    /// <summary>
    /// Both texts derive from engine state, so only notifications are needed.
    /// </summary>
    private void OnEngineAutoPredictStatusChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(AutoPredictStatusText));
        OnPropertyChanged(nameof(IsAutoPredictActive));
    }

    /// <summary>
    /// Uses the engine's clock so the workspace reloads when the day rolls over while the tab is
    /// open.
    /// </summary>
    private void OnEngineMonitorStatusChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(VotingMonitorStatusText));

        Workspace.ReloadIfDateChanged(_votingMonitorEngine.NowProvider());

        RebuildMonitoredRaces();
    }

    private void OnEngineConfirmedModeChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsVotingMonitoringActive));
        OnPropertyChanged(nameof(VotingMonitorStatusText));
        RebuildMonitoredRaces();
    }

    /// <summary>
    /// Does nothing if the mode is already Off; otherwise it commits Off, which also saves the
    /// mode.
    /// </summary>
    private void OnEngineAutoOffRequested(object? sender, EventArgs e)
    {
        if (SelectedVotingMode == VotingMode.Off)
        {
            return;
        }
        Log.Information("[自動投票] 当日の対象レースが全て終了したため、投票モードを自動的にOFFにしました。翌日分は改めて有効化してください。");
        CommitVotingMode(VotingMode.Off);
    }

    /// <summary>
    /// Pushes fresh summaries into the workspace cells, refreshes an open plan pane from the same
    /// list, and replaces MonitoredRaces only when the count or any item differs by the summaries'
    /// own equality.
    /// </summary>
    private void RebuildMonitoredRaces()
    {
        var summaries = _votingMonitorEngine.BuildMonitoredRaceSummaries();
        Workspace.ApplyCellSummaries(summaries);

        string? detailRaceId = PlanDetail.RaceId;
        if (detailRaceId != null)
        {
            RefreshPlanDetail(detailRaceId, summaries);
        }

        bool isSame = MonitoredRaces.Count == summaries.Count && MonitoredRaces.SequenceEqual(summaries);
        if (isSame) return;

        MonitoredRaces.Clear();
        foreach (var s in summaries)
        {
            MonitoredRaces.Add(s);
        }
    }

    public bool IsVotingMonitoringActive => _votingMonitorEngine.IsVotingMonitoringActive;
    public bool IsAutoPredictActive => _votingMonitorEngine.IsAutoPredictActive;

    /// <summary>
    /// Checks in order: monitoring inactive, immediate sync running, prediction running, waiting.
    /// For example, running with an empty race label and 3 pending gives "自動予測: 実行中 / 待機 3件".
    /// </summary>
    public string AutoPredictStatusText
    {
        get
        {
            if (!IsVotingMonitoringActive) return "自動予測: 停止中";
            if (_isImmediateSyncInProgress) return "自動予測: 同期中...";
            if (_votingMonitorEngine.IsAutoPredictRunning)
            {
                string current = _votingMonitorEngine.AutoPredictCurrentRaceLabel;
                string pending = _votingMonitorEngine.AutoPredictPendingCount > 0
                    ? $" / 待機 {_votingMonitorEngine.AutoPredictPendingCount}件"
                    : string.Empty;
                return string.IsNullOrEmpty(current) ? "自動予測: 実行中" + pending : "自動予測: 実行中 (" + current + ")" + pending;
            }
            return _votingMonitorEngine.AutoPredictPendingCount > 0
                ? "自動予測: 待機中 (次の同期で未予測レースを確認) / 待機 " + _votingMonitorEngine.AutoPredictPendingCount + "件"
                : "自動予測: 待機中 (次の同期で未予測レースを確認)";
        }
    }

    public string VotingMonitorStatusText => _votingMonitorEngine.BuildStatusText();

    /// <summary>
    /// Does not consider the balance-check flag; IsNonOffVotingModeSelectable adds that.
    /// </summary>
    public bool CanSelectNonOffVotingMode => VotingModeGateResult.IsAvailable && Workspace.ModelSelector.HasSelectedModel;

    /// <summary>投票モード有効化ゲートの判定。</summary>
    private VotingGateResult VotingModeGateResult =>
        VotingGateSource.Evaluate(_votingGateSource, VotingGateScope.ModeActivation, isVotingConfigured: _votingService != null);

    /// <summary>
    /// 非OFFの投票モード（半自動・全自動）を現在切り替え可能かどうか。残高確認中は一時的にfalseになるため、
    /// CanSelectNonOffVotingMode とは別に、コマンド実行可否判定に使う。
    /// </summary>
    public bool IsNonOffVotingModeSelectable => CanSelectNonOffVotingMode && !IsCheckingVotingModeActivation;

    /// <summary>モデル保存先に1件でも学習済みモデルが存在するか。</summary>
    public bool HasAnyModel => Workspace.HasAnyModel;

    /// <summary>
    /// Returns the first reason that applies: balance check in progress, gate reason, no selected
    /// model. It is empty only when a non-Off mode can be chosen.
    /// </summary>
    public string VotingModeSelectionDisabledReason
    {
        get
        {
            if (IsCheckingVotingModeActivation) return "IPAT の残高を確認しています...";
            var gateResult = VotingModeGateResult;
            if (!gateResult.IsAvailable) return gateResult.DisabledReason;
            if (!Workspace.ModelSelector.HasSelectedModel)
            {
                return Workspace.HasAnyModel ? "投票モデルを選択してください。" : "学習済みモデルがまだありません。学習ページで学習を実行してください。";
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// A missing store or a null credential load counts as incomplete. Notifications are raised
    /// because the gate and the command states depend on the stored credentials.
    /// </summary>
    private void RefreshIpatCredentialCache()
    {
        _hasCompleteIpatCredentials = _credentialStore?.Load()?.IsComplete == true;
        OnPropertyChanged(nameof(CanSelectNonOffVotingMode));
        OnPropertyChanged(nameof(IsNonOffVotingModeSelectable));
        OnPropertyChanged(nameof(VotingModeSelectionDisabledReason));
        NotifyModeCommandsCanExecuteChanged();
    }

    /// <summary>
    /// Public entry point for outside code after credentials may have changed.
    /// </summary>
    public void RefreshGateState() => RefreshIpatCredentialCache();

    /// <summary>
    /// Forces Off only when a voting mode is on and credentials are incomplete, so an Off mode is
    /// not saved again.
    /// </summary>
    private void ForceOffIfCredentialsIncomplete()
    {
        if (!_hasCompleteIpatCredentials && SelectedVotingMode != VotingMode.Off)
        {
            CommitVotingMode(VotingMode.Off);
        }
    }

    public string CurrentVotingModeLabel => SelectedVotingMode switch
    {
        VotingMode.SemiAuto => "半自動",
        VotingMode.FullAuto => "全自動",
        _ => "停止中",
    };

    /// <summary>
    /// Starting is possible only from Off; the balance check runs later, on confirmation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartSemiAuto))]
    private void StartSemiAuto()
    {
        RequestVotingModeUpgrade(VotingMode.SemiAuto);
    }

    private bool CanStartSemiAuto() => SelectedVotingMode == VotingMode.Off && IsNonOffVotingModeSelectable;

    [RelayCommand(CanExecute = nameof(CanStartFullAuto))]
    private void StartFullAuto()
    {
        RequestVotingModeUpgrade(VotingMode.FullAuto);
    }

    private bool CanStartFullAuto() => SelectedVotingMode == VotingMode.Off && IsNonOffVotingModeSelectable;

    [RelayCommand(CanExecute = nameof(CanSwitchToFullAuto))]
    private void SwitchToFullAuto()
    {
        RequestVotingModeUpgrade(VotingMode.FullAuto);
    }

    /// <summary>
    /// Moving up from semi-auto goes through the same confirmation and balance check as starting.
    /// </summary>
    private bool CanSwitchToFullAuto() => SelectedVotingMode == VotingMode.SemiAuto && IsNonOffVotingModeSelectable;

    [RelayCommand(CanExecute = nameof(CanSwitchToSemiAuto))]
    private void SwitchToSemiAuto()
    {
        // Moving down to semi-auto commits directly, with no confirmation or balance check.
        CommitVotingMode(VotingMode.SemiAuto);
    }

    private bool CanSwitchToSemiAuto() => SelectedVotingMode == VotingMode.FullAuto && !IsCheckingVotingModeActivation;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        CommitVotingMode(VotingMode.Off);
    }

    /// <summary>
    /// Stop stays enabled during the balance check; committing Off then bumps the generation, so
    /// the pending check discards its result.
    /// </summary>
    private bool CanStop() => SelectedVotingMode != VotingMode.Off || IsCheckingVotingModeActivation;

    private void NotifyModeCommandsCanExecuteChanged()
    {
        StartSemiAutoCommand.NotifyCanExecuteChanged();
        StartFullAutoCommand.NotifyCanExecuteChanged();
        SwitchToFullAutoCommand.NotifyCanExecuteChanged();
        SwitchToSemiAutoCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ignored while a balance check is running. When settings exist but no vote limits are set, it
    /// fails without asking for confirmation.
    /// </summary>
    private void RequestVotingModeUpgrade(VotingMode target)
    {
        if (IsCheckingVotingModeActivation) return;
        // 投票額上限が未設定の場合は有効化せず通知する。
        if (_appSettings != null && _appSettings.Voting.Limits == null)
        {
            VotingModeActivationFailed?.Invoke(this, "投票額上限が未設定です。設定画面の「投票」で上限を確認して保存してください。制限しない項目は「無制限」を選べます。");
            return;
        }
        _pendingVotingModeTarget = target;
        VotingModeActivationConfirmationRequested?.Invoke(this, target);
    }

    /// <summary>
    /// Limits are checked again because they may have been cleared while the confirmation was open.
    /// The task is stored so tests or callers can await it.
    /// </summary>
    public void ConfirmVotingModeActivation()
    {
        var target = _pendingVotingModeTarget ?? SelectedVotingMode;
        _pendingVotingModeTarget = null;
        // 確認ダイアログ表示中に投票額上限が取り消される可能性もあるため、もう一度確認する。
        if (_appSettings != null && _appSettings.Voting.Limits == null)
        {
            VotingModeActivationFailed?.Invoke(this, "投票額上限が未設定です。設定画面の「投票」で上限を確認して保存してください。制限しない項目は「無制限」を選べます。");
            return;
        }
        VotingModeActivationTask = ProceedToBalanceCheckAndCommitAsync(target);
    }

    public void CancelPendingVotingModeChange()
    {
        // Only forgets the pending target; nothing else was changed by the request.
        _pendingVotingModeTarget = null;
    }

    /// <summary>
    /// Queries the balance and commits the target mode only if the query succeeds, the cache
    /// accepts the result and the gate still allows activation. Every early return after the query
    /// still clears the checking flag in the finally block.
    /// </summary>
    private async Task ProceedToBalanceCheckAndCommitAsync(VotingMode targetMode)
    {
        if (IsCheckingVotingModeActivation) return;
        if (_votingService == null)
        {
            VotingModeActivationFailed?.Invoke(this, "投票サービスが利用できないため有効化できませんでした。");
            return;
        }

        int myGeneration = _votingModeChangeGeneration;
        long? balanceCacheGeneration = _appSettings?.Voting.CaptureBalanceCacheGeneration();
        IsCheckingVotingModeActivation = true;
        try
        {
            IpatBalanceResult result;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the property changes
                // and events that follow run there.
                result = await _votingService.QueryBalanceAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "投票モード有効化時の残高照会に失敗しました");
                result = new IpatBalanceResult(VoteResultStatus.Failure, "残高照会中に予期しないエラーが発生しました。IPATサイトで状況をご確認ください。");
            }

            // A Stop or other commit during the query changed the generation, so this result is
            // dropped silently.
            if (_disposed || _votingModeChangeGeneration != myGeneration)
            {
                return;
            }

            // The cache generation is non-null whenever settings are present because it was
            // captured from them; the cache rejects the result if voting state changed during the
            // query.
            if (_appSettings != null && !_appSettings.Voting.TryCacheBalance(result, balanceCacheGeneration!.Value))
            {
                VotingModeActivationFailed?.Invoke(this, "残高照会中に投票状態が変わったため有効化できませんでした。再度お試しください。");
                return;
            }

            if (result.Status == VoteResultStatus.Success)
            {
                // 照会中に認証状態が変わり有効化不可になった場合は、照会結果の成功表示を理由に有効化しない
                var activationGate = VotingModeGateResult;
                if (!activationGate.IsAvailable)
                {
                    VotingModeActivationFailed?.Invoke(this, activationGate.DisabledReason);
                    return;
                }

                CommitVotingMode(targetMode);
                ImmediateSyncAfterActivationTask = TriggerImmediateSyncAfterActivationAsync();
                // The limit is formatted with group separators, e.g. 12345 becomes 12,345 in a
                // culture using commas.
                string successMessage = result.LimitVoteAmount.HasValue
                    ? $"投票モードを有効にしました。IPAT残高 (購入限度額): {result.LimitVoteAmount.Value:N0}円"
                    : "投票モードを有効にしました。投票実行前に購入限度額を再確認します。";
                // 投票モード（半自動／全自動）を有効化した時点で同意済みとみなす。
                _manualVoteDisclaimerState?.MarkAccepted();
                VotingModeActivationSucceeded?.Invoke(this, successMessage);
            }
            else
            {
                VotingModeActivationFailed?.Invoke(this, result.Message);
            }
        }
        finally
        {
            IsCheckingVotingModeActivation = false;
        }
    }

    /// <summary>
    /// Bumps the generation first so any pending balance check discards its result, then saves the
    /// mode, updates the engine and rebuilds. A failed save is logged and the mode change still
    /// takes effect.
    /// </summary>
    private void CommitVotingMode(VotingMode mode)
    {
        _votingModeChangeGeneration++;
        SelectedVotingMode = mode;
        OnPropertyChanged(nameof(CurrentVotingModeLabel));
        NotifyModeCommandsCanExecuteChanged();

        if (_appSettings != null)
        {
            _appSettings.Voting.Mode = mode;
            if (_appContext != null)
            {
                try
                {
                    _appSettings.SaveUserSettingsToFile(_appContext.UserSettingsFilePath);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "投票モード設定の保存に失敗しました");
                }
            }
        }

        IsFullAutoModeActive = mode == VotingMode.FullAuto;
        _votingMonitorEngine.SetConfirmedMode(mode != VotingMode.Off, IsFullAutoModeActive);
        OnPropertyChanged(nameof(AutoPredictStatusText));
        OnPropertyChanged(nameof(IsAutoPredictActive));
        OnPropertyChanged(nameof(VotingMonitorStatusText));
        OnPropertyChanged(nameof(IsVotingMonitoringActive));

        RebuildMonitoredRaces();
    }

    /// <summary>
    /// Skipped when another sync or prediction is running. While it runs, the flag makes the status
    /// text show syncing; failures are logged and the flag is always cleared.
    /// </summary>
    private async Task TriggerImmediateSyncAfterActivationAsync()
    {
        if (!_canTriggerImmediateSync())
        {
            Log.Information("投票モード有効化: 別の同期/予測実行が進行中のため即時同期をスキップします (その完了時に自動予測がトリガーされます)");
            return;
        }
        _isImmediateSyncInProgress = true;
        OnPropertyChanged(nameof(AutoPredictStatusText));
        try
        {
            await _triggerImmediateSyncAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "投票モード有効化直後の即時同期に失敗しました");
        }
        finally
        {
            _isImmediateSyncInProgress = false;
            OnPropertyChanged(nameof(AutoPredictStatusText));
        }
    }

    /// <summary>
    /// A second call returns at once. Each handler the constructor attached is detached and the
    /// workspace is disposed; _disposed is set last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _votingMonitorEngine.AutoPredictStatusChanged -= OnEngineAutoPredictStatusChanged;
        _votingMonitorEngine.MonitorStatusChanged -= OnEngineMonitorStatusChanged;
        _votingMonitorEngine.ConfirmedModeChanged -= OnEngineConfirmedModeChanged;
        _votingMonitorEngine.AutoOffRequested -= OnEngineAutoOffRequested;
        Workspace.ModelSelector.PropertyChanged -= OnWorkspaceModelSelectorPropertyChanged;
        Workspace.ModelListRefreshed -= OnWorkspaceModelListRefreshed;
        Workspace.Dispose();
        PlanDetail.ExclusionChanged -= OnPlanDetailExclusionChanged;
        if (_featureGate != null)
        {
            _featureGate.PropertyChanged -= OnFeatureGatePropertyChanged;
        }
        _disposed = true;
    }

    /// <summary>
    /// The flag feeds both the selectable state and the disabled reason, and every mode command's
    /// availability.
    /// </summary>
    partial void OnIsCheckingVotingModeActivationChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNonOffVotingModeSelectable));
        OnPropertyChanged(nameof(VotingModeSelectionDisabledReason));
        NotifyModeCommandsCanExecuteChanged();
    }

    /// <summary>
    /// An out-of-range value is replaced by its clamped value, which calls this callback again with
    /// an in-range value; only that second pass saves and pushes to the results.
    /// </summary>
    partial void OnKellyBankrollChanged(decimal value)
    {
        decimal clamped = StakingSettings.ClampKellyBankroll(value);
        if (clamped != value) { KellyBankroll = clamped; return; }
        SaveStakingSettings();
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
    }

    partial void OnKellyFractionPercentChanged(int value)
    {
        int clamped = StakingSettings.ClampKellyFractionPercent(value);
        if (clamped != value) { KellyFractionPercent = clamped; return; }
        SaveStakingSettings();
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
    }

    /// <summary>
    /// Outside a settings reload the minimum is also capped at the current maximum, e.g. a minimum
    /// of 15 with a maximum of 10 becomes 10 if the clamp itself leaves 15 unchanged.
    /// </summary>
    partial void OnKellyOddsMinChanged(decimal value)
    {
        decimal clamped = StakingSettings.ClampKellyOddsMin(value);
        // 設定からの取り込み中は上限への補正を行わない。一方だけを先に反映した
        // 中間状態で値が書き換わらないようにするため。
        if (!_isSyncingStakingSettingsFromAppSettings && clamped > KellyOddsMax) clamped = KellyOddsMax;
        if (clamped != value) { KellyOddsMin = clamped; return; }
        SaveStakingSettings();
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
    }

    partial void OnKellyOddsMaxChanged(decimal value)
    {
        // The maximum is likewise raised to the current minimum outside a settings reload, so the
        // pair never crosses through user edits.
        decimal clamped = StakingSettings.ClampKellyOddsMax(value);
        // 同上。
        if (!_isSyncingStakingSettingsFromAppSettings && clamped < KellyOddsMin) clamped = KellyOddsMin;
        if (clamped != value) { KellyOddsMax = clamped; return; }
        SaveStakingSettings();
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
    }

    partial void OnKellyMinProbabilityPercentChanged(decimal value)
    {
        // Same clamp, save and push pattern as the bankroll.
        decimal clamped = StakingSettings.ClampKellyMinProbabilityPercent(value);
        if (clamped != value) { KellyMinProbabilityPercent = clamped; return; }
        SaveStakingSettings();
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
    }

    partial void OnKellyMinExpectedValueChanged(decimal value)
    {
        // Same clamp, save and push pattern as the bankroll.
        decimal clamped = StakingSettings.ClampKellyMinExpectedValue(value);
        if (clamped != value) { KellyMinExpectedValue = clamped; return; }
        SaveStakingSettings();
        Workspace.Results.UpdateStakingConfig(IsStakingLocked, KellyBankroll, KellyFractionPercent, CurrentStakingThresholds);
    }
}
