/*
 * Builds the auto-voting screen's list of target races for today and tomorrow and runs predictions
 * for them on behalf of the voting monitor engine. The constructor wires one shared session state
 * into a post-processor, a realtime sync coordinator and a prediction runner, attaches itself to
 * the engine as its prediction source, and subscribes to catalog and mode events that Dispose
 * removes again. Race reloads are serialized by a semaphore, keep the last fetched side when one
 * date fails, and end by rebuilding the date sections and pushing the engine's monitored summaries
 * into each cell. Model catalog changes flow into the model selector and are reported through
 * ModelListRefreshed with a refresh outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.License;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Prediction;
using GalreMex.Services.Settings;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction.Components;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;

namespace GalreMex.Services.Voting;

/// <summary>対象レース一覧 1 セル（RaceListItem + 自動投票の表示用サマリ）。</summary>
public sealed partial class VotingRaceCell : ObservableObject {
    public VotingRaceCell(RaceListItem race) { Race = race; }
    public RaceListItem Race { get; }
    /// <summary>
    /// Set by ApplyCellSummaries; null when the engine reported no summary for this race.
    /// </summary>
    [ObservableProperty] private MonitoredRaceSummary? _summary;
}

/// <summary>自動投票画面の対象レース一覧（本日・翌日）と予想実行を受け持つワークスペース。</summary>
public sealed class VotingWorkspace : IVotingPredictionSource, IDisposable {
    private readonly VotingMonitorEngine _votingMonitorEngine;
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly VotingGateSource _votingGateSource;
    private readonly IPredictionService _predictionService;
    private readonly IModelStorageService _modelStorageService;
    private readonly IModelCatalog _modelCatalog;
    /// <summary>
    /// True only when the constructor created the catalog itself; Dispose then disposes it, while
    /// an injected catalog is left alone.
    /// </summary>
    private readonly bool _ownsModelCatalog;
    private readonly IDispatcher _dispatcher;
    private readonly IFeatureGateService? _featureGate;

    private readonly PredictionSessionState _session;
    private readonly PredictionPostProcessor _post;
    private readonly RealtimeSyncCoordinator _coordinator;
    private readonly PredictionRunner _runner;
    private readonly RealtimeAutoSyncTimer _periodicSyncTimer;
    /// <summary>
    /// Despite the name, holds the filtered races of the earliest date that has data kubun 2 races,
    /// which can be tomorrow; null until the first reload that got any data, and read by the
    /// post-processor through a lambda.
    /// </summary>
    private IReadOnlyList<RA>? _todayRaces;

    public PredictionModelSelector ModelSelector { get; } = new();
    public RaceListManager RaceList { get; } = new();
    public PredictionResultManager Results { get; } = new();
    public PredictionProgressTracker Progress { get; } = new();
    public ProbabilityCalibrationManager Calibration { get; } = new();

    /// <summary>「本日」「翌日」の節。</summary>
    public ObservableCollection<VotingDateSection> DateSections { get; } = new();

    public VotingWorkspace(
        VotingMonitorEngine votingMonitorEngine,
        IRcvnSyncService rcvnSyncService,
        IPredictionService predictionService,
        IModelStorageService modelStorageService,
        IDispatcher dispatcher,
        PredictionExecutionGate? executionGate = null,
        MaintenanceState? maintenanceState = null,
        IDeviceSelectionService? deviceSelectionService = null,
        IDialogService? dialogService = null,
        IFeatureGateService? featureGate = null,
        AppSettings? appSettings = null,
        IIpatVotingService? votingService = null,
        IIpatCredentialStore? credentialStore = null,
        VoteHistoryStore? voteHistoryStore = null,
        Func<string, IpatGoInstallationResult>? ipatGoInstallationDetector = null,
        IModelSelectionStore? modelSelectionStore = null,
        IModelCatalog? modelCatalog = null,
        IJvLinkAvailability? jvLinkAvailability = null,
        VotingGateSource? votingGateSource = null) {
        // When no gate source is injected one is built from the optional services; the voting
        // settings are passed as a lambda, so they are read whenever the gate source invokes it
        // rather than once here.
        _votingGateSource = votingGateSource ?? VotingGateSource.FromServices(
            jvLinkAvailability, maintenanceState, featureGate, credentialStore,
            () => appSettings?.Voting, ipatGoInstallationDetector);
        _votingMonitorEngine = votingMonitorEngine ?? throw new ArgumentNullException(nameof(votingMonitorEngine));
        _rcvnSyncService = rcvnSyncService ?? throw new ArgumentNullException(nameof(rcvnSyncService));
        _predictionService = predictionService ?? throw new ArgumentNullException(nameof(predictionService));
        _modelStorageService = modelStorageService ?? throw new ArgumentNullException(nameof(modelStorageService));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _featureGate = featureGate;

        // Ownership is decided before the fallback below replaces the null.
        _ownsModelCatalog = modelCatalog == null;
        _modelCatalog = modelCatalog ?? new ModelCatalog(_modelStorageService, _dispatcher);
        if (modelSelectionStore != null) ModelSelector.UseSelectionMemory(modelSelectionStore, ModelSelectionSlot.Voting);
        ModelSelector.LoadModels(_modelCatalog.Models);
        // Unsubscribed in Dispose.
        _modelCatalog.Changed += OnModelCatalogChanged;

        _session = new PredictionSessionState();
        _post = new PredictionPostProcessor(
            _predictionService, _rcvnSyncService, ModelSelector, RaceList, Results, Calibration,
            _featureGate, _session, () => _todayRaces);
        // The coordinator's own auto-sync is switched off and its status text is discarded;
        // periodic sync is driven instead by _periodicSyncTimer, and after odds are refreshed the
        // engine is asked to enqueue and run auto predictions.
        _coordinator = new RealtimeSyncCoordinator(
            _rcvnSyncService, dispatcher, RaceList, Results, _session, _post,
            maintenanceState, initialIntervalMinutes: 5,
            isAutoSyncEnabled: () => false,
            setLastAutoRefreshText: _ => { },
            onOddsRefreshed: () => _votingMonitorEngine.TryEnqueueAndRunAutoPredictionsAsync(),
            jvLinkAvailability: jvLinkAvailability);
        // HasAnyModel is passed as a lambda so the runner sees the catalog state at run time.
        _runner = new PredictionRunner(
            _predictionService, _rcvnSyncService, dispatcher,
            ModelSelector, RaceList, Results, Progress, Calibration,
            _session, _post, _coordinator,
            deviceSelectionService, dialogService, executionGate,
            () => _modelCatalog.HasAnyModel);

        // Same 5-minute period as the coordinator's initialIntervalMinutes.
        _periodicSyncTimer = new RealtimeAutoSyncTimer(RunPeriodicSyncTickAsync, 5);
        // The timer is started only from this handler, so it stays stopped until the engine
        // reports a mode change.
        _votingMonitorEngine.ConfirmedModeChanged += OnConfirmedModeChanged;
        // Whether a voting service exists is fixed at construction, but it is read through a
        // lambda on each gate evaluation.
        Voting = new VotingGateState(() => votingService != null, _votingGateSource);
        // Attaching is the last step, so the engine can only reach this source once every field is
        // set.
        _votingMonitorEngine.AttachSource(this);
    }

    /// <summary>起動直後に一度だけレース一覧を読み込む（当日 + 翌日）。</summary>
    public Task InitializeAsync() => ReloadTargetRacesAsync();

    /// <summary>自動投票パネルのゲート状態（更新は <see cref="VotingGateState.RefreshGateState"/>）。</summary>
    public VotingGateState Voting { get; }

    private void OnConfirmedModeChanged(object? sender, EventArgs e) {
        // 自動投票の監視中だけ、レース情報の定期同期を回す。
        if (_votingMonitorEngine.IsVotingMonitoringActive) {
            _periodicSyncTimer.Start();
        } else {
            _periodicSyncTimer.Stop();
        }
    }

    /// <summary>
    /// Shared by the timer, TriggerImmediateSyncAsync and the test hook; nothing is synced while
    /// the shared session reports CanExecute false, otherwise realtime data is refreshed for every
    /// race the list does not exclude.
    /// </summary>
    private Task RunPeriodicSyncTickAsync() {
        if (!_session.CanExecute) return Task.CompletedTask;
        return _coordinator.RefreshRealtimeDataAsync(RaceList.GetAllNonExcludedRAs());
    }

    /// <summary>即時同期（5 分周期と同一経路）。</summary>
    public Task TriggerImmediateSyncAsync() => RunPeriodicSyncTickAsync();

    internal bool IsPeriodicSyncRunningForTest => _periodicSyncTimer.IsRunning;

    internal Task TriggerPeriodicSyncTickForTestAsync() => RunPeriodicSyncTickAsync();

    /// <summary>
    /// Writes the shared session flag, so it also changes CanExecutePrediction and whether sync
    /// ticks run.
    /// </summary>
    internal void SetCanExecuteForTest(bool value) => _session.CanExecute = value;

    /// <summary>対象レース一覧を取り直す。</summary>
    public Task RefreshRacesAsync() => ReloadTargetRacesAsync();

    /// <summary>日付が変わっていたら対象レース一覧を取り込み直す。</summary>
    public void ReloadIfDateChanged(DateTime now) {
        DateTime today = now.Date;
        // Returns when disposed, when no sections have been built yet, or when the sections
        // already belong to the current day.
        if (_disposed || !_sectionsDate.HasValue || _sectionsDate.Value == today) return;
        if (_dateRolloverReloadAttemptedFor == today) return;  // 同じ日付切替に対しては再試行しない
        // Recorded before the reload starts because a reload whose two fetches both fail leaves
        // _sectionsDate on the old day; without this mark every later call on day D+1 would start
        // another reload.
        _dateRolloverReloadAttemptedFor = today;
        Serilog.Log.Information("[自動投票] 日付が変わったため対象レース一覧を読み込み直します ({PreviousDate:yyyy-MM-dd} → {Today:yyyy-MM-dd})", _sectionsDate.Value, today);
        // Not awaited; the reload runs in the background under this method's name.
        ReloadTargetRacesAsync().SafeFireAndForget(nameof(ReloadIfDateChanged));
    }

    /// <summary>当日・翌日のレース一覧を取得し、絞り込みと節・コース列の構築をやり直す。
    /// 前の取得が進行中なら終わるまで待つ。</summary>
    private async Task ReloadTargetRacesAsync() {
        // Only one reload runs at a time, and later callers wait for it; continuations stay on the
        // captured context because RaceList and DateSections are changed afterwards.
        await _reloadGate.WaitAsync().ConfigureAwait(true);
        try {
            DateTime today = DateTime.Today;
            DateTime tomorrow = today.AddDays(1);
            // Each fetch yields null on exception or unsuccessful result, so one failed date does
            // not stop the other.
            IReadOnlyList<RA>? todayRaces = await FetchRacesForDateAsync(today).ConfigureAwait(true);
            IReadOnlyList<RA>? tomorrowRaces = await FetchRacesForDateAsync(tomorrow).ConfigureAwait(true);
            // Only when both dates fail is the previous display kept untouched.
            if (todayRaces == null && tomorrowRaces == null) return;  // 取得失敗（直近一覧を残す）

            int todayInt = RaceIdHelper.ToDateInt(today);
            int tomorrowInt = RaceIdHelper.ToDateInt(tomorrow);
            // 取得に失敗した側は直近の取得結果を残して表示上は出し続ける。
            IReadOnlyList<RA>? prevByDate = _todayRaces;
            // Example: today's fetch fails and tomorrow's succeeds, so the today side is the
            // previous list filtered to today's date int, or empty when there was no previous
            // list.
            IEnumerable<RA> todaySide = todayRaces ?? (prevByDate?.Where(r => r.RaceDate == todayInt) ?? Enumerable.Empty<RA>());
            IEnumerable<RA> tomorrowSide = tomorrowRaces ?? (prevByDate?.Where(r => r.RaceDate == tomorrowInt) ?? Enumerable.Empty<RA>());
            // Drops carried-over races dated before today, such as yesterday's races kept from a
            // reload done before midnight.
            List<RA> fetched = todaySide.Concat(tomorrowSide).Where(r => r.RaceDate >= todayInt).ToList();
            // データ区分 2 のレースがある最も早い日付のレースだけを残し、データ区分 1 のレースは除く。
            List<RA> dataKubun2 = fetched.Where(r => string.Equals(r.DataKubun, "2", StringComparison.Ordinal)).ToList();
            // Example: today has only data kubun 1 races and tomorrow has kubun 2 races, so the
            // earliest kubun 2 date is tomorrow and only tomorrow's non-kubun-1 races remain; if
            // today has any kubun 2 race, tomorrow's races are dropped instead. With no kubun 2
            // race at all the list becomes empty, not null, so the grid is still rebuilt and
            // cleared.
            _todayRaces = dataKubun2.Count > 0
                ? fetched.Where(r => r.RaceDate == dataKubun2.Min(r2 => r2.RaceDate))
                    .Where(r => !string.Equals(r.DataKubun, "1", StringComparison.Ordinal)).ToList()
                : new List<RA>();
            ApplyRaceListFilterAndRebuildGrid(today, tomorrow, todayInt, tomorrowInt);
        } finally {
            // Released in finally so a failing fetch or rebuild cannot block later reloads.
            _reloadGate.Release();
        }
    }

    /// <summary>取得済みの対象レース一覧と現行モデルの TrainingFilter から絞り込みを評価し、
    /// 「本日」「翌日」の節とレースセルの内容を作り直す。</summary>
    private void ApplyRaceListFilterAndRebuildGrid(DateTime today, DateTime tomorrow, int todayInt, int tomorrowInt) {
        // Null only before the first reload that got data, so ApplyModelChange does nothing here
        // until then.
        if (_todayRaces == null) return;

        // Null when no model is selected.
        FilterConfig? filter = ModelSelector.SelectedModel?.TrainingFilter;
        RaceList.ShowRacesAcrossDates(_todayRaces, filter);
        // Access and availability are applied after the list is rebuilt so they act on its new
        // items.
        _post.ApplyRaceAccess();
        _post.UpdateRaceAvailability();
        // Sections come last because AddDateSection reads RaceList.Races.
        RebuildDateSections(today, tomorrow, todayInt, tomorrowInt);
    }

    private void RebuildDateSections(DateTime today, DateTime tomorrow, int todayInt, int tomorrowInt) {
        DateSections.Clear();
        // Recorded for ReloadIfDateChanged, which compares it with the current day.
        _sectionsDate = today.Date;
        // Today's section is always shown, with a note when it has no races; tomorrow's is added
        // only when it has races and carries a display-only note.
        AddDateSection(today, "本日", todayInt, alwaysShow: true,
            noteWhenHasRaces: null, noteWhenEmpty: "これから自動投票の対象になるレースはありません。");
        AddDateSection(tomorrow, "翌日", tomorrowInt, alwaysShow: false,
            noteWhenHasRaces: "翌日分は表示だけです。自動予測・自動投票の対象は当日のレースだけです。", noteWhenEmpty: null);
        // Summaries are applied once every section and cell exists.
        ApplyCellSummaries(_votingMonitorEngine.BuildMonitoredRaceSummaries());
    }

    private void AddDateSection(DateTime date, string label, int dateInt, bool alwaysShow, string? noteWhenHasRaces, string? noteWhenEmpty) {
        List<RaceListItem> races = RaceList.Races.Where(r => r.RaceData.RaceDate == dateInt).ToList();
        // Example: tomorrow with no races in RaceList returns here, so only the today section
        // appears.
        if (races.Count == 0 && !alwaysShow) return;
        var columns = new List<VotingCourseColumn>();
        foreach (CourseRaceColumn source in RaceListManager.BuildCourseColumnsForRaces(races, null)) {
            var column = new VotingCourseColumn(source.JyoCd);
            // Slots are copied index for index, keeping empty positions null; the new column's
            // slot array must be at least as long as the source's.
            for (int i = 0; i < source.RaceSlots.Length; i++) {
                RaceListItem? slot = source.RaceSlots[i];
                column.RaceSlots[i] = slot == null ? null : new VotingRaceCell(slot);
            }
            columns.Add(column);
        }
        // Columns are built from the races, so no columns means no races and the empty-day note is
        // used.
        var section = new VotingDateSection(date, $"{label} ({JapaneseDateFormatter.Format(date)})",
            columns.Count > 0 ? noteWhenHasRaces : noteWhenEmpty);
        foreach (VotingCourseColumn column in columns) section.Columns.Add(column);
        DateSections.Add(section);
    }

    /// <summary>各セルへ監視状態の表示用サマリを反映する。</summary>
    public void ApplyCellSummaries(IReadOnlyList<MonitoredRaceSummary> summaries) {
        var byRace = new Dictionary<string, MonitoredRaceSummary>(StringComparer.Ordinal);
        // If two summaries share a RaceId, the later one wins.
        foreach (MonitoredRaceSummary summary in summaries) byRace[summary.RaceId] = summary;
        foreach (VotingDateSection section in DateSections) {
            foreach (VotingCourseColumn column in section.Columns) {
                foreach (VotingRaceCell? cell in column.RaceSlots) {
                    if (cell == null) continue;
                    // Cells without a summary are reset to null so stale state does not remain.
                    cell.Summary = byRace.TryGetValue(cell.Race.RaceId, out MonitoredRaceSummary? summary) ? summary : null;
                }
                // Raised once per column after all its cells are updated.
                column.NotifyToggleStateChanged();
            }
        }
    }

    private async Task<IReadOnlyList<RA>?> FetchRacesForDateAsync(DateTime date) {
        Infrastructure.Result<IReadOnlyList<RA>> result;
        // Exceptions and unsuccessful or valueless results both end as a logged null, which
        // ReloadTargetRacesAsync treats as a failed date.
        try {
            result = await _rcvnSyncService.GetRacesByDateAsync(date).ConfigureAwait(true);
        } catch (Exception ex) {
            Serilog.Log.Warning(ex, "[投票ワークスペース] {Date} のレース一覧の取得中に例外が発生しました", date.Date);
            return null;
        }
        if (!result.IsSuccess || result.Value == null) {
            Serilog.Log.Warning("[投票ワークスペース] {Date} のレース一覧の取得に失敗しました: {ErrorMessage}", date.Date, result.ErrorMessage);
            return null;
        }
        return result.Value;
    }

    /// <summary>予想モデルを変更した直後に呼び出し、モデルの絞り込みを反映して節を作り直す。</summary>
    public void ApplyModelChange() {
        // The model filter is applied first, then races and sections are rebuilt for the current
        // day.
        _post.ApplyModelFilter();
        DateTime today = DateTime.Today;
        DateTime tomorrow = today.AddDays(1);
        ApplyRaceListFilterAndRebuildGrid(today, tomorrow, RaceIdHelper.ToDateInt(today), RaceIdHelper.ToDateInt(tomorrow));
    }

    /// <summary>レースのアクセス可否を反映し直す。</summary>
    public void ApplyRaceAccess() => _post.ApplyRaceAccess();

    /// <summary>モデル一覧が更新されたらモデルセレクタへ反映する。</summary>
    private void OnModelCatalogChanged(object? sender, EventArgs e) => ApplyModelListFromCatalog();
    /// <summary>モデル一覧を読み直して反映する。</summary>
    public void RefreshModelList() {
        // The reference check in ApplyModelListFromCatalog makes a second application of the same
        // list instance a no-op.
        _modelCatalog.Refresh();
        ApplyModelListFromCatalog();
    }

    private void ApplyModelListFromCatalog() {
        IReadOnlyList<SavedModelInfo> models = _modelCatalog.Models;
        // Compared by reference: a new list with identical content is still applied.
        if (ReferenceEquals(models, _lastAppliedModels)) return;  // 同じ一覧の再適用は省く
        _lastAppliedModels = models;
        // Name and CreatedAt are captured before the refresh, which can change the selection.
        SavedModelInfo? previousModel = ModelSelector.SelectedModel;
        string? previousName = previousModel?.Name;
        DateTime? previousCreatedAt = previousModel?.CreatedAt;
        // Reset in finally even if RefreshModels throws, so selection changes raised during the
        // refresh can be told apart from user changes.
        IsRefreshingModelList = true;
        try {
            ModelSelector.RefreshModels(models);
        } finally {
            IsRefreshingModelList = false;
        }
        SavedModelInfo? selectedAfter = ModelSelector.SelectedModel;
        ModelSelectionRefreshOutcome outcome;
        // Example with "A" selected before: "A" still selected with the same CreatedAt gives
        // Unchanged, with another CreatedAt gives Replaced; another model selected while "A" is
        // still listed gives Restored; "A" gone, or nothing selected before, gives
        // FallbackChanged.
        if (string.IsNullOrEmpty(previousName) || !string.Equals(selectedAfter?.Name, previousName, StringComparison.Ordinal))
            outcome = !string.IsNullOrEmpty(previousName) && ModelSelector.SavedModels.Any(m => string.Equals(m.Name, previousName, StringComparison.Ordinal))
                ? ModelSelectionRefreshOutcome.Restored  // 選択中の名称が一覧に残っている
                : ModelSelectionRefreshOutcome.FallbackChanged;  // 消滅（代替選択）または未選択からの選択
        else if (previousCreatedAt.HasValue && selectedAfter != null && selectedAfter.CreatedAt != previousCreatedAt.Value) {
            outcome = ModelSelectionRefreshOutcome.Replaced;
        } else {
            outcome = ModelSelectionRefreshOutcome.Unchanged;
        }
        // Raised synchronously on the caller's thread after the outcome is decided.
        ModelListRefreshed?.Invoke(this, outcome);
    }

    string? IVotingPredictionSource.SelectedModelName => ModelSelector.SelectedModel?.Name;
    IReadOnlyList<PredictionResult> IVotingPredictionSource.GetAllResults() => Results.GetAllResults();
    IReadOnlyList<HorsePredictionItem> IVotingPredictionSource.BuildHorsePredictionItems(PredictionResult result)
        => Results.BuildHorsePredictionItems(result);
    RaceScheduleStatus IVotingPredictionSource.GetRaceScheduleStatus(string raceId) => _rcvnSyncService.GetRaceScheduleStatus(raceId);
    /// <summary>
    /// Both gate refresh members do the same thing.
    /// </summary>
    void IVotingPredictionSource.RefreshVotingPanelGate() => Voting.RefreshGateState();
    bool IVotingPredictionSource.IsVotingPanelAvailable => Voting.IsAvailable;
    void IVotingPredictionSource.RefreshVotingPanel() => Voting.RefreshGateState();
    IReadOnlyList<RaceListItem> IVotingPredictionSource.Races => RaceList.Races;
    bool IVotingPredictionSource.HasResultForRace(string raceId, string? modelName) => Results.HasResultForRace(raceId, modelName);

    async Task<PredictionRunOutcome> IVotingPredictionSource.RunSinglePredictionForAutoPredictAsync(string raceId) {
        RaceListItem? target = RaceList.Races.FirstOrDefault(r => r.RaceId == raceId);
        // A missing or grayed-out race fails without running anything.
        if (target == null || target.IsGrayedOut) return PredictionRunOutcome.Failure;
        // Runs the runner for this one race only, under the auto-predict queue trigger.
        await _runner.RunPredictionAsync(PredictionTrigger.AutoPredictQueue, targetRaces: [target.RaceData]).ConfigureAwait(true);
        // Checked before the result so a run refused by a busy gate is reported as GateBusy, not
        // Failure.
        if (_runner.LastRunFailedDueToGateBusy) return PredictionRunOutcome.GateBusy;
        // Success means a result exists for this race under the currently selected model's name;
        // the race is then marked selected.
        bool produced = Results.HasResultForRace(raceId, ModelSelector.SelectedModel?.Name);
        if (produced) target.IsSelected = true;
        return produced ? PredictionRunOutcome.Success : PredictionRunOutcome.Failure;
    }

    bool IVotingPredictionSource.CanExecutePrediction => _session.CanExecute;

    void IVotingPredictionSource.MarkHorseWeightAvailable(string raceId) {
        RaceListItem? target = RaceList.Races.FirstOrDefault(r => r.RaceId == raceId);
        // Unknown race ids are ignored.
        if (target != null) target.IsHorseWeightAvailable = true;
    }

    private readonly SemaphoreSlim _reloadGate = new(1, 1);  // 対象レース一覧の取得を直列化する
    private DateTime? _sectionsDate;  // DateSections を構築した日付（日付切替の判定用）
    private DateTime? _dateRolloverReloadAttemptedFor;  // 日付切替の再取得を試行済みの日付
    /// <summary>
    /// Set only by Dispose and checked only by ReloadIfDateChanged.
    /// </summary>
    private bool _disposed;
    private IReadOnlyList<SavedModelInfo>? _lastAppliedModels;  // ApplyModelListFromCatalog の差分判定用

    /// <summary>モデル一覧を読み直して返す。</summary>
    public IReadOnlyList<SavedModelInfo> GetAllSavedModels() {
        // Refreshes the catalog and returns its list without applying it to the model selector.
        _modelCatalog.Refresh();
        return _modelCatalog.Models;
    }

    public bool HasAnyModel => _modelCatalog.HasAnyModel;

    /// <summary>モデル一覧をモデルセレクタへ反映している最中かどうか。</summary>
    public bool IsRefreshingModelList { get; private set; }
    /// <summary>
    /// Raised by ApplyModelListFromCatalog with the computed refresh outcome.
    /// </summary>
    public event EventHandler<ModelSelectionRefreshOutcome>? ModelListRefreshed;

    public void Dispose() {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        // Handlers are removed before the owned catalog is disposed; the timer is stopped and the
        // source detached before the coordinator and session are released, the session last.
        _modelCatalog.Changed -= OnModelCatalogChanged;
        if (_ownsModelCatalog) (_modelCatalog as IDisposable)?.Dispose();
        _votingMonitorEngine.ConfirmedModeChanged -= OnConfirmedModeChanged;
        _periodicSyncTimer.Dispose();
        _votingMonitorEngine.DetachSource(this);
        _coordinator.Dispose();
        _session.DisposeFinal();
    }
}
