/*
 * Watches today's races on a timer. While voting monitoring is on, it opens a vote confirmation
 * dialog for the predicted, not-yet-voted race whose start is nearest, after refreshing that
 * race's odds and rechecking every condition an await could have changed. Each tick reads vote
 * history once, lets status methods called during the tick reuse that read, and clears it in a
 * finally block. Start times come from per-race schedule status held in two short-lived caches,
 * and positive start times seen there are remembered in _lastKnownHassoTimes and preferred over
 * prediction snapshot values. The same state feeds automatic prediction queuing, a
 * once-per-activation auto-off request, status counts and per-race summaries, including hit,
 * refund and payout resolution for races already voted. Confirmation, auto-off and prediction
 * scans run only after a source is attached and SetConfirmedMode turns monitoring on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Enums;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.Staking;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Voting;
using Serilog;

namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 単勝投票監視エンジン。未投票のレースを検出し、投票確認ダイアログを自動表示する。
    /// </summary>
    public sealed partial class VotingMonitorEngine : IDisposable
    {
        /// <summary>
        /// The constructor does not null-check this service. When it is null, no timer is created
        /// and ShowVoteConfirmationForMonitoredRace declines to show a dialog.
        /// </summary>
        private readonly IIpatVotingService _votingService;
        private readonly VoteHistoryStore _voteHistoryStore;
        /// <summary>
        /// Defaults to a delegate returning null. It is invoked each time a confirmation view model
        /// is built, so settings are read when the dialog is shown.
        /// </summary>
        private readonly Func<VotingSettings?> _votingSettingsProvider;
        /// <summary>
        /// Always read through null-conditional access, so a null instance counts as not under
        /// maintenance.
        /// </summary>
        private readonly MaintenanceState _maintenanceState;
        private readonly VoteConfirmationPresenter _presenter;
        private readonly HorseExclusionMemory _exclusionMemory;
        private readonly RaceExclusionMemory _raceExclusionMemory;
        /// <summary>
        /// The pre-vote odds refresh needs both this and _predictionService. Single-win payout
        /// lookups need only this one and return null without it.
        /// </summary>
        private readonly IRcvnSyncService? _rcvnSyncService;
        private readonly IPredictionService? _predictionService;
        /// <summary>
        /// Optional. When present and busy, the delegate that allows automatic predictions returns
        /// false.
        /// </summary>
        private readonly GalreMex.Services.Prediction.PredictionExecutionGate? _executionGate;
        /// <summary>
        /// While monitoring is on, timer ticks start a supplemental auto prediction scan at most
        /// once per this interval.
        /// </summary>
        private static readonly TimeSpan SupplementalAutoPredictScanInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Governs only a null payout result, which is reused for 30 seconds before a retry. A
        /// non-null result is reused until the cache is cleared.
        /// </summary>
        private static readonly TimeSpan TanshoPayoutCacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Decision paths (confirmation, monitored results, counts, auto-off) use the 2 second
        /// cache. BuildMonitoredRaceSummaries and voted-race resolution use the 20 second display
        /// cache, so frequent UI refreshes cause fewer status fetches.
        /// </summary>
        private static readonly TimeSpan RaceScheduleStatusCacheTtl = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan RaceScheduleStatusDisplayCacheTtl = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Cancellation budget for the single-race odds sync run before a confirmation dialog is
        /// shown. On timeout the dialog presents the odds already held.
        /// </summary>
        internal static readonly TimeSpan PreVoteOddsFetchTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Result of one ticket resolver: the outcome, plus the payout amount for a hit whose
        /// payout is known, and null otherwise.
        /// </summary>
        private readonly struct TicketOutcomeResolution(
            MonitoredRaceTicketOutcome outcome,
            int? payout)
        {
            public MonitoredRaceTicketOutcome Outcome { get; } = outcome;
            public int? Payout { get; } = payout;
        }

        /// <summary>
        /// Shared shape of per-ticket-type resolvers, looked up by type code in
        /// TicketOutcomeHandlers. Payouts are passed as a function so a resolver fetches them only
        /// when it needs them.
        /// </summary>
        private delegate TicketOutcomeResolution TicketOutcomeHandler(
            string raceId,
            int horseNum,
            int amount,
            IReadOnlyList<int> winnerUmabans,
            IReadOnlyList<int> refundUmabans,
            bool isRaceCancelled,
            Func<string, IReadOnlyDictionary<int, int>?> getTanshoPayouts);

        /// <summary>
        /// Latest positive start time per race seen in schedule status, in the same int form as the
        /// fallback built from StartTime (hours times 100 plus minutes). It is written only for the
        /// attached source and cleared whenever the source changes.
        /// </summary>
        private readonly Dictionary<string, int> _lastKnownHassoTimes = new(StringComparer.Ordinal);

        /// <summary>
        /// Only the "TANSYO" code has a resolver. BuildOutcomeFromSucceededEntries marks tickets
        /// with any other code, or with more than one horse number, as unsupported.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, TicketOutcomeHandler> TicketOutcomeHandlers =
            new Dictionary<string, TicketOutcomeHandler>(StringComparer.Ordinal)
            {
                ["TANSYO"] = ResolveTanshoOutcome,
            };

        private static TicketOutcomeResolution ResolveTanshoOutcome(
            string raceId,
            int horseNum,
            int amount,
            IReadOnlyList<int> winnerUmabans,
            IReadOnlyList<int> refundUmabans,
            bool isRaceCancelled,
            Func<string, IReadOnlyDictionary<int, int>?> getTanshoPayouts)
        {
            // The shared view-model helper turns the horse number, winners, refunds and
            // cancellation into a result string, and the switch below maps it onto an outcome. Any
            // string not listed becomes Unresolved.
            string result = RaceScheduleWindowViewModel.DetermineActualVoteResult(horseNum, winnerUmabans, refundUmabans, isRaceCancelled);

            switch (result)
            {
                case "的中":
                    var payouts = getTanshoPayouts(raceId);
                    if (payouts != null && payouts.TryGetValue(horseNum, out int payout))
                    {
                        // The payout is scaled per 100 of stake with integer division. For
                        // example, amount 300 and payout 250 give 300 / 100 * 250 = 750.
                        return new TicketOutcomeResolution(MonitoredRaceTicketOutcome.Hit, amount / 100 * payout);
                    }

                    // Reached when the payouts are null or lack this horse, and falls through to
                    // the hit-without-payout return below.
                    break;
                case "不的中":
                    return new TicketOutcomeResolution(MonitoredRaceTicketOutcome.Miss, null);
                case "返還":
                    return new TicketOutcomeResolution(MonitoredRaceTicketOutcome.Refunded, null);
                default:
                    return new TicketOutcomeResolution(MonitoredRaceTicketOutcome.Unresolved, null);
            }

            // A hit whose payout is unknown. The caller records it as payout unavailable and
            // reports WinAttemptPending rather than a zero payout.
            return new TicketOutcomeResolution(MonitoredRaceTicketOutcome.Hit, null);
        }

        /// <summary>
        /// Races whose confirmation is in progress or was shown; the tick skips these. An entry is
        /// removed when a show attempt ends without a dialog (unless the start time had passed) or
        /// when the dialog reports a start time change.
        /// </summary>
        private readonly HashSet<string> _autoConfirmedVoteRaceIds = new();
        /// <summary>
        /// Races whose automatic vote ended without being sent. They are filtered out of
        /// monitoring, counted as skipped, and shown with AutoVoteSkipped status.
        /// </summary>
        private readonly HashSet<string> _autoSkippedVoteRaceIds = new();

        /// <summary>
        /// Limits the manual-flow skip message to one log line per race. The ID is removed once the
        /// race leaves the manual flow, so a later manual episode logs again.
        /// </summary>
        private readonly HashSet<string> _manualShowingSkipLoggedRaceIds = new(StringComparer.Ordinal);

        /// <summary>
        /// Per-race schedule status with its fetch time, keyed ordinally by race ID. A null status
        /// is cached too, but a failed fetch is not. The display cache beside it has the same shape
        /// and a longer TTL.
        /// </summary>
        private readonly Dictionary<string, (DateTime CapturedAt, RaceScheduleStatus? Status)> _raceScheduleStatusCache = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (DateTime CapturedAt, RaceScheduleStatus? Status)> _raceScheduleStatusDisplayCache = new(StringComparer.Ordinal);

        /// <summary>
        /// Single-win payouts per race with their fetch time. Emptied when monitoring turns off.
        /// </summary>
        private readonly Dictionary<string, (DateTime CapturedAt, IReadOnlyDictionary<int, int>? Payouts)> _tanshoPayoutCache =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Clock used for deadlines, cache ages and dialogs. Several race-date filters still read
        /// DateTime.Today, so moving this clock in a test does not move the date those filters use.
        /// </summary>
        internal Func<DateTime> NowProvider { get; set; } = () => DateTime.Now;

        /// <summary>
        /// Queue and runner for automatic predictions. It is fed by
        /// TryEnqueueAndRunAutoPredictionsCoreAsync and drained through the two delegates given
        /// there.
        /// </summary>
        private readonly GalreMex.ViewModels.Prediction.Components.AutoPredictionCoordinator _autoPredict = new();

        private readonly VotingDeadlineTimer? _timer;
        /// <summary>
        /// These three fields are set only inside OnTimerTickAsync and reset in its finally block,
        /// so status queries made by event handlers during a tick share one read of the history
        /// store.
        /// </summary>
        private IReadOnlySet<string>? _tickVoteHistorySnapshot;
        private IReadOnlyDictionary<string, IReadOnlyList<VoteHistoryEntry>>? _tickVoteEntriesByRaceId;
        private bool _tickVoteHistoryUnavailable;
        private IVotingPredictionSource? _source;
        private bool _disposed;

        private bool _isSuppressingAutoConfirmation;

        private DateTime? _lastSupplementalAutoPredictScanAt;
        /// <summary>
        /// volatile so that readers on another thread see the latest value written by
        /// SetConfirmedMode.
        /// </summary>
        private volatile bool _isVotingMonitoringActive;
        private volatile bool _isFullAutoModeActive;
        /// <summary>
        /// Set when AutoOffRequested is raised, so the event fires at most once per activation.
        /// Reset on the off-to-on transition.
        /// </summary>
        private bool _autoOffTriggeredSinceLastActivation;
        /// <summary>
        /// Earliest race date on or after today, taken when first computed. Every listed race dated
        /// on or before it must conclude before auto-off is requested. Cleared when monitoring
        /// turns off and on each activation.
        /// </summary>
        private int? _autoOffTargetRaceDate;

        private IReadOnlySet<string>? GetVoteHistorySnapshotForCurrentTickOrFresh()
        {
            // Null means history is unavailable: either the current tick failed to read it or a
            // fresh read throws. Callers then show an unavailable status or zero counts.
            if (_tickVoteHistoryUnavailable)
            {
                return null;
            }

            try
            {
                // Outside a tick the snapshot field is null, so each call reads the store again.
                return _tickVoteHistorySnapshot ?? _voteHistoryStore.GetVoteHistorySnapshot();
            }
            catch (Exception ex)
            {
                VotingLog.WarningWithoutDetails(ex, "投票履歴が確認できないため自動投票を停止します");
                return null;
            }
        }

        private IReadOnlyList<VoteHistoryEntry> GetVoteEntriesForCurrentTickOrFresh(string raceId)
        {
            // During a tick the prefetched map is used, and a race missing from it yields an empty
            // list instead of a store read.
            if (_tickVoteEntriesByRaceId != null)
            {
                return _tickVoteEntriesByRaceId.TryGetValue(raceId, out var entriesForCurrentTick)
                    ? entriesForCurrentTick
                    : Array.Empty<VoteHistoryEntry>();
            }

            try
            {
                return _voteHistoryStore.GetEntriesForRace(raceId);
            }
            catch (Exception ex)
            {
                // A read failure is logged without details and treated as no entries, so the voted
                // summary for the race becomes Unresolved.
                VotingLog.WarningWithoutDetails(ex, "投票履歴の明細を確認できませんでした");
                return Array.Empty<VoteHistoryEntry>();
            }
        }

        /// <summary>
        /// 投票監視モードの実効状態。
        /// </summary>
        public bool IsVotingMonitoringActive
        {
            get => _isVotingMonitoringActive;
            private set => _isVotingMonitoringActive = value;
        }

        /// <summary>
        /// 全自動モードの実効状態。
        /// </summary>
        public bool IsFullAutoModeActive
        {
            get => _isFullAutoModeActive;
            private set => _isFullAutoModeActive = value;
        }

        /// <summary>
        /// 指定モデルが現在アクティブな投票監視で使われている予想取得元のモデルかを返す。
        /// </summary>
        public bool IsModelUsedByActiveVoting(string? modelName)
        {
            // False when monitoring is off or the name is null or empty. The match against the
            // attached source's selected model is ordinal.
            if (!IsVotingMonitoringActive || string.IsNullOrEmpty(modelName))
            {
                return false;
            }

            // Copy _source once so the null check and the read use the same instance even if the
            // source is swapped meanwhile.
            var source = _source;
            return source != null && string.Equals(source.SelectedModelName, modelName, StringComparison.Ordinal);
        }

        /// <summary>
        /// 自動予測が実行中または待機中か。
        /// </summary>
        public bool IsAutoPredictActive => _autoPredict.IsRunning || _autoPredict.PendingCount > 0;

        /// <summary>
        /// 自動予測が実行中か。
        /// </summary>
        public bool IsAutoPredictRunning => _autoPredict.IsRunning;

        /// <summary>
        /// 自動予測の待機件数。
        /// </summary>
        public int AutoPredictPendingCount => _autoPredict.PendingCount;

        /// <summary>
        /// 自動予測中のレースの表示名（競馬場名＋レース番号）。該当なしの場合は null。
        /// </summary>
        public string? AutoPredictCurrentRaceLabel
        {
            get
            {
                // Finds the race being predicted in the attached source's list and formats the
                // course name followed by the race number and R, such as a course name then 5R.
                // Returns null when nothing is running or the race is not listed.
                var raceId = _autoPredict.CurrentRaceId;
                var source = _source;
                if (string.IsNullOrEmpty(raceId) || source == null)
                {
                    return null;
                }

                var race = source.Races.FirstOrDefault(r => string.Equals(r.RaceId, raceId, StringComparison.Ordinal));
                return race != null ? $"{race.CourseName}{race.RaceNum}R" : null;
            }
        }

        /// <summary>
        /// 自動予測の状態が変化したときに発生する。
        /// </summary>
        public event EventHandler? AutoPredictStatusChanged;

        /// <summary>
        /// 監視状態が更新されたときに発生する。
        /// </summary>
        public event EventHandler? MonitorStatusChanged;

        /// <summary>
        /// 投票モード (IsVotingMonitoringActive) または全自動モード (IsFullAutoModeActive) が変化したときに発生する。
        /// </summary>
        public event EventHandler? ConfirmedModeChanged;

        /// <summary>
        /// 対象レースが全て終了し、投票モードの自動OFFを要求するときに発生する。
        /// </summary>
        public event EventHandler? AutoOffRequested;

        /// <summary>
        /// The voting service is optional. When it is given, the deadline timer is created and
        /// started right away, and its ticks return early until a source is attached.
        /// </summary>
        public VotingMonitorEngine(
            IIpatVotingService votingService,
            VoteHistoryStore voteHistoryStore,
            MaintenanceState maintenanceState,
            VoteConfirmationPresenter presenter,
            HorseExclusionMemory exclusionMemory,
            IRcvnSyncService? rcvnSyncService = null,
            IPredictionService? predictionService = null,
            GalreMex.Services.Prediction.PredictionExecutionGate? executionGate = null,
            RaceExclusionMemory? raceExclusionMemory = null,
            Func<VotingSettings?>? votingSettingsProvider = null)
        {
            _votingService = votingService;
            // The history store, presenter and exclusion memory are required. Race exclusion
            // memory and the settings provider fall back to defaults.
            _voteHistoryStore = voteHistoryStore ?? throw new ArgumentNullException(nameof(voteHistoryStore));
            _votingSettingsProvider = votingSettingsProvider ?? (() => null);
            _maintenanceState = maintenanceState;
            _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
            _exclusionMemory = exclusionMemory ?? throw new ArgumentNullException(nameof(exclusionMemory));
            _raceExclusionMemory = raceExclusionMemory ?? new RaceExclusionMemory();
            _rcvnSyncService = rcvnSyncService;
            _predictionService = predictionService;
            _executionGate = executionGate;
            _timer = _votingService != null ? new VotingDeadlineTimer(OnTimerTickAsync) : null;
            _timer?.Start();
        }

        public VoteConfirmationPresenter Presenter => _presenter;

        public HorseExclusionMemory ExclusionMemory => _exclusionMemory;

        public RaceExclusionMemory RaceExclusionMemory => _raceExclusionMemory;

        /// <summary>
        /// 予想結果の取得元を接続する。
        /// </summary>
        public void AttachSource(IVotingPredictionSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A different source replaces the current one (the last attach wins); only a warning
            // is logged.
            if (_source != null && !ReferenceEquals(_source, source))
            {
                Log.Warning("[投票監視エンジン] 既に接続中のソースを別のソースで上書きします (後勝ち)。"
                    + "複数の PredictionTabViewModel/自動投票タブ VM が同時に生成された可能性があります (#1689)。");
            }
            // ソース入れ替え時は前のソースのキャッシュが残らないようにする
            if (!ReferenceEquals(_source, source))
            {
                _raceScheduleStatusCache.Clear();
                _raceScheduleStatusDisplayCache.Clear();
                _lastKnownHassoTimes.Clear();
            }

            _source = source;
        }

        /// <summary>
        /// 接続中の取得元が指定ソースであれば切り離す。
        /// </summary>
        public void DetachSource(IVotingPredictionSource source)
        {
            // Detaches only when the given source is the attached one, so a stale caller cannot
            // drop a newer source. Caches tied to the old source are cleared along with it.
            if (ReferenceEquals(_source, source))
            {
                _source = null;
                _raceScheduleStatusCache.Clear();
                _raceScheduleStatusDisplayCache.Clear();
                _lastKnownHassoTimes.Clear();
            }
        }

        /// <summary>
        /// 投票モードと全自動モードの確定状態を設定する。
        /// </summary>
        public void SetConfirmedMode(bool isVotingMonitoringActive, bool isFullAutoModeActive)
        {
            var priorVotingActive = IsVotingMonitoringActive;
            var priorFullAutoActive = IsFullAutoModeActive;

            IsVotingMonitoringActive = isVotingMonitoringActive;
            IsFullAutoModeActive = isFullAutoModeActive;

            // Raised only when either flag actually changed, and only after both new values are
            // stored.
            if (priorVotingActive != isVotingMonitoringActive || priorFullAutoActive != isFullAutoModeActive)
            {
                ConfirmedModeChanged?.Invoke(this, EventArgs.Empty);
            }

            // Turning monitoring off drops queued predictions while letting one already running
            // finish. It also clears the payout and display caches and the auto-off date, then
            // returns before the activation steps below.
            if (!isVotingMonitoringActive)
            {
                _autoPredict.DiscardPendingKeepingInFlight();
                AutoPredictStatusChanged?.Invoke(this, EventArgs.Empty);
                _autoOffTargetRaceDate = null;
                _tanshoPayoutCache.Clear();
                _raceScheduleStatusDisplayCache.Clear();
                return;
            }

            // Off-to-on transition only: restart the supplemental scan throttle, allow a new
            // auto-off request, and compute a fresh auto-off target date.
            if (!priorVotingActive)
            {
                _lastSupplementalAutoPredictScanAt = null;
                _autoOffTriggeredSinceLastActivation = false;
                _autoOffTargetRaceDate = null;

                var source = _source;
                // With no source attached yet, the date is computed lazily by
                // AreAllTargetRacesConcludedForAutoOff on a later tick.
                if (source != null)
                {
                    EnsureAutoOffTargetRaceDateInitialized(source, NowProvider());
                }
            }
        }

        /// <summary>
        /// 投票確認ダイアログの自動表示を抑止するかを設定する。
        /// </summary>
        public void SetAutoConfirmationSuppressed(bool suppress)
        {
            // While suppressed, the tick shows no confirmation dialog and the delegate that allows
            // automatic predictions returns false.
            _isSuppressingAutoConfirmation = suppress;
        }

        /// <summary>
        /// 投票確認ダイアログの自動表示が抑止されているか。
        /// </summary>
        public bool IsAutoConfirmationSuppressed => _isSuppressingAutoConfirmation;

        /// <summary>
        /// Test hooks that run the same code paths as the timer and the scans.
        /// </summary>
        internal Task TriggerTickForTestAsync() => OnTimerTickAsync();

        internal Task TriggerAutoPredictionScanForTestAsync() => TryEnqueueAndRunAutoPredictionsAsync();

        internal Task TriggerSupplementalAutoPredictionScanForTestAsync() => TryEnqueueAndRunAutoPredictionsCoreAsync(true);

        /// <summary>
        /// Public entry point for a regular scan that does not refresh horse weight availability
        /// first.
        /// </summary>
        public Task TryEnqueueAndRunAutoPredictionsAsync() => TryEnqueueAndRunAutoPredictionsCoreAsync(false);

        private async Task TryEnqueueAndRunAutoPredictionsCoreAsync(bool isSupplementalScan)
        {
            var source = _source;
            if (source == null)
            {
                return;
            }

            try
            {
                // The mode check sits inside try so the finally block still raises
                // AutoPredictStatusChanged; a missing source returns before try without raising
                // it.
                if (!IsVotingMonitoringActive)
                {
                    return;
                }

                // A supplemental scan first marks horse weight availability from fresh schedule
                // status. Both kinds of scan then select races through the same snapshot rule.
                var raceIds = isSupplementalScan
                    ? SelectEligibleRaceIdsForSupplementalScan(source)
                    : SelectEligibleRaceIdsFromSnapshot(source);
                _autoPredict.EnqueueIfNew(raceIds);
                AutoPredictStatusChanged?.Invoke(this, EventArgs.Empty);

                // The first delegate returns true only when monitoring is on, auto confirmation is
                // not suppressed, a source is attached, the execution gate is absent or idle, and
                // the source can predict. It rereads fields on each call, so changes made during
                // awaits are seen.
                await _autoPredict.ProcessAsync(
                    () =>
                    {
                        var currentSource = _source;
                        return IsVotingMonitoringActive
                            && !_isSuppressingAutoConfirmation
                            && currentSource != null
                            && (_executionGate == null || !_executionGate.IsBusy)
                            && currentSource.CanExecutePrediction;
                    },
                    async raceId =>
                    {
                        AutoPredictStatusChanged?.Invoke(this, EventArgs.Empty);
                        // Re-read the source for each race. If it was detached meanwhile, the race
                        // is reported as a failure instead of being run on a stale source.
                        var currentSource = _source;
                        if (currentSource == null)
                        {
                            return PredictionRunOutcome.Failure;
                        }

                        return await currentSource.RunSinglePredictionForAutoPredictAsync(raceId).ConfigureAwait(true);
                    }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, because the timer starts supplemental scans
                // fire-and-forget.
                Log.Warning(ex, "[投票監視エンジン] 自動予測の処理中にエラーが発生しました");
            }
            finally
            {
                AutoPredictStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 予測側の現在のレース一覧から、自動予測の対象になるレースを選ぶ
        /// (結果がまだ無く、投票を試みていないレース)。
        /// </summary>
        private IReadOnlyList<string> SelectEligibleRaceIdsFromSnapshot(IVotingPredictionSource source) =>
            AutoPredictionCoordinator.SelectEligibleRaceIds(
                source.Races,
                DateTime.Today,
                raceId => source.HasResultForRace(raceId, source.SelectedModelName),
                HasVoteAttemptOrUnknown);

        private IReadOnlyList<string> SelectEligibleRaceIdsForSupplementalScan(IVotingPredictionSource source)
        {
            // Only today's races that still lack horse weight and are not cancelled, plan-locked,
            // filtered out or waiting for an entry list trigger a status fetch. Each fetch goes
            // through the 2 second cache.
            var todayInt = RaceIdHelper.ToDateInt(DateTime.Today);
            foreach (var race in source.Races)
            {
                if (race.IsHorseWeightAvailable) continue;
                if (race.RaceData.RaceDate != todayInt) continue;
                if (race.IsCancelled) continue;
                if (race.IsLockedByPlan) continue;
                if (race.IsExcludedByFilter) continue;
                if (race.IsEntryListPending) continue;

                // A failed fetch yields null and leaves the race unmarked until a later scan.
                if (GetRaceScheduleStatusCached(source, race.RaceId)?.HasHorseWeight == true)
                {
                    source.MarkHorseWeightAvailable(race.RaceId);
                }
            }

            return SelectEligibleRaceIdsFromSnapshot(source);
        }

        private async Task OnTimerTickAsync()
        {
            // Ticks after Dispose, or with no source attached, do nothing.
            if (_disposed)
            {
                return;
            }

            var source = _source;
            if (source == null)
            {
                return;
            }

            // Refresh the voting panel gate first so IsVotingPanelAvailable is current for this
            // tick's confirmation checks.
            source.RefreshVotingPanelGate();
            var now = NowProvider();
            // Maintenance is sampled once for candidate selection. The state is read again just
            // before the dialog is shown.
            var isUnderMaintenance = _maintenanceState?.IsUnderMaintenance ?? false;

            try
            {
                try
                {
                    // History is read once per tick. Every status method called before the finally
                    // block below reuses these values.
                    _tickVoteHistorySnapshot = _voteHistoryStore.GetVoteHistorySnapshot();
                    _tickVoteEntriesByRaceId = _voteHistoryStore.GetEntriesByRaceId();
                }
                catch (Exception ex)
                {
                    // Flag the failure so that handlers of the event raised next report history as
                    // unavailable, then stop the tick. The finally block clears the flag so the
                    // next tick reads again.
                    _tickVoteHistoryUnavailable = true;
                    VotingLog.WarningWithoutDetails(ex, "投票履歴が確認できないため自動投票の Tick を停止します");
                    MonitorStatusChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // No new confirmation while an automatic dialog is already showing or auto
                // confirmation is suppressed.
                if (IsVotingMonitoringActive && !_presenter.IsAutomaticShowing && !_isSuppressingAutoConfirmation)
                {
                    await TryTriggerMonitoredRaceConfirmationAsync(source, now, isUnderMaintenance, _tickVoteHistorySnapshot).ConfigureAwait(true);
                }

                // Auto-off is evaluated against the same snapshot and requested at most once per
                // activation.
                if (IsVotingMonitoringActive
                    && !_autoOffTriggeredSinceLastActivation
                    && AreAllTargetRacesConcludedForAutoOff(source, _tickVoteHistorySnapshot, now))
                {
                    _autoOffTriggeredSinceLastActivation = true;
                    Log.Information("[投票監視] 当日の対象レースが全て終了 (締切超過・中止・投票済みのいずれか) したため、投票モードの自動OFFを要求します。");
                    AutoOffRequested?.Invoke(this, EventArgs.Empty);
                }

                // The first tick after activation runs a scan, then at most one runs per 60
                // seconds of NowProvider time. For example, a scan at 10:00:00 is followed by none
                // before 10:01:00.
                if (IsVotingMonitoringActive
                    && (!_lastSupplementalAutoPredictScanAt.HasValue
                        || now - _lastSupplementalAutoPredictScanAt.Value >= SupplementalAutoPredictScanInterval))
                {
                    _lastSupplementalAutoPredictScanAt = now;
                    // Fire-and-forget so a long prediction run does not hold up the tick.
                    GalreMex.Infrastructure.TaskExtensions.SafeFireAndForget(
                        TryEnqueueAndRunAutoPredictionsCoreAsync(true),
                        "VotingMonitorEngine.SupplementalAutoPrediction");
                }

                MonitorStatusChanged?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _tickVoteHistorySnapshot = null;
                _tickVoteEntriesByRaceId = null;
                _tickVoteHistoryUnavailable = false;
            }
        }

        private async Task TryTriggerMonitoredRaceConfirmationAsync(
            IVotingPredictionSource source,
            DateTime now,
            bool isUnderMaintenance,
            IReadOnlySet<string> voteHistorySnapshot)
        {
            PredictionResult? candidate = null;
            DateTime? candidateRaceStartTime = null;
            IReadOnlyList<TanshoVotePlanItem>? candidatePlanItems = null;

            // Among the monitored results, pick the one with the earliest computable start that
            // passes ShouldTriggerConfirmation. At most one dialog is attempted per tick.
            foreach (var result in GetMonitoredResults(source, voteHistorySnapshot))
            {
                if (_autoConfirmedVoteRaceIds.Contains(result.RaceId))
                {
                    continue;
                }

                // A race already handled by the manual voting flow is left to that flow.
                if (_presenter.IsManualVotingRace(result.RaceId))
                {
                    if (_manualShowingSkipLoggedRaceIds.Add(result.RaceId))
                    {
                        Log.Information("[投票監視] 手動投票の流れ (確認画面・免責同意・重複確認) がこのレースを扱っているため、自動投票の確認ダイアログを出しません (RaceId={RaceId})", result.RaceId);
                    }

                    continue;
                }

                _manualShowingSkipLoggedRaceIds.Remove(result.RaceId);
                // Results whose start time cannot be computed are skipped here.
                var raceStartTime = ComputeRaceStartTimeForResult(source, result);
                if (!raceStartTime.HasValue)
                {
                    continue;
                }

                var horses = source.BuildHorsePredictionItems(result);
                // Tickets are built from the prediction and its horses, then horses the user
                // excluded for this race are dropped. An empty list fails the check below.
                var planItems = FilterExcludedHorses(result.RaceId, AutoVoteTicketBuilder.Build(result, horses));
                // The decision uses the panel gate, whether tickets exist, maintenance, the start
                // time and the current time.
                if (!VotingDeadlineTimer.ShouldTriggerConfirmation(source.IsVotingPanelAvailable, planItems.Count > 0, false, isUnderMaintenance, raceStartTime, now, false))
                {
                    continue;
                }

                // The strict comparison keeps the first result in list order when two races start
                // at the same time.
                if (!candidateRaceStartTime.HasValue || raceStartTime.Value < candidateRaceStartTime.Value)
                {
                    candidate = result;
                    candidateRaceStartTime = raceStartTime;
                    candidatePlanItems = planItems;
                }
            }

            if (candidate == null || candidatePlanItems == null)
            {
                return;
            }

            // Mark the race before awaiting so later ticks skip it while the odds refresh runs.
            // The finally block removes the mark unless keepMarked is set.
            _autoConfirmedVoteRaceIds.Add(candidate.RaceId);
            var keepMarked = false;
            try
            {
                // The awaited refresh can take up to PreVoteOddsFetchTimeout, so every condition
                // below is checked again afterwards.
                await RefreshOddsBeforeVoteAsync(candidate).ConfigureAwait(true);

                if (!IsVotingMonitoringActive)
                {
                    Log.Information("[投票監視] 提示前オッズ取得中に投票モードOFF化が発生したため確認ダイアログの表示を見送ります (RaceId={RaceId})", candidate.RaceId);
                    return;
                }

                source.RefreshVotingPanelGate();
                if (!source.IsVotingPanelAvailable)
                {
                    Log.Information("[投票監視] 提示前オッズ取得中に投票ゲートが不成立になったため確認ダイアログの表示を見送ります (RaceId={RaceId})", candidate.RaceId);
                    return;
                }

                // Reads the store directly, and a read failure counts as an attempt, which blocks
                // the dialog.
                if (HasVoteAttemptOrUnknown(candidate.RaceId))
                {
                    Log.Information("[投票監視] 提示前オッズ取得中に投票の記録が付いたため確認ダイアログの表示を見送ります (RaceId={RaceId})", candidate.RaceId);
                    return;
                }

                if (_presenter.IsManualVotingRace(candidate.RaceId))
                {
                    Log.Information("[投票監視] 提示前オッズ取得中に同じレースの手動投票 (確認画面・免責同意・重複確認) が始まったため確認ダイアログの表示を見送ります (RaceId={RaceId})", candidate.RaceId);
                    return;
                }

                // Refetch the start time past the 2 second cache. If it is now at or past, the
                // race stays marked so later ticks skip it.
                candidateRaceStartTime = RefreshRaceStartTimeForConfirmation(source, candidate, candidateRaceStartTime);
                var confirmationNow = NowProvider();
                if (candidateRaceStartTime.HasValue && VotingDeadlineCalculator.IsAtOrPast(candidateRaceStartTime.Value, confirmationNow))
                {
                    Log.Information("[投票監視] 提示前オッズ取得中に発走時刻を超過したため確認ダイアログの表示を見送ります (RaceId={RaceId})", candidate.RaceId);
                    keepMarked = true;
                    return;
                }

                // Rebuild the tickets after the odds refresh so the dialog and its odds snapshots
                // use the updated odds, then apply the trigger rule again with the current
                // maintenance state.
                var refreshedHorses = source.BuildHorsePredictionItems(candidate);
                var refreshedPlanItems = FilterExcludedHorses(candidate.RaceId, AutoVoteTicketBuilder.Build(candidate, refreshedHorses));
                if (!VotingDeadlineTimer.ShouldTriggerConfirmation(
                        source.IsVotingPanelAvailable,
                        refreshedPlanItems.Count > 0,
                        false,
                        _maintenanceState?.IsUnderMaintenance ?? false,
                        candidateRaceStartTime,
                        confirmationNow,
                        false))
                {
                    return;
                }

                // keepMarked becomes true only when the presenter accepted the dialog.
                keepMarked = ShowVoteConfirmationForMonitoredRace(source, candidate, refreshedPlanItems, candidateRaceStartTime);
            }
            finally
            {
                if (!keepMarked)
                {
                    _autoConfirmedVoteRaceIds.Remove(candidate.RaceId);
                }
            }
        }

        private async Task RefreshOddsBeforeVoteAsync(PredictionResult result)
        {
            // Skipped entirely when either service is missing. Every failure path below returns
            // and leaves the odds already on the prediction as they are.
            if (_rcvnSyncService == null || _predictionService == null)
            {
                return;
            }

            bool isSuccess;
            int? errorCode;
            try
            {
                using var cts = new CancellationTokenSource(PreVoteOddsFetchTimeout);
                (isSuccess, errorCode) = await _rcvnSyncService.SyncSingleRaceOddsAsync(result.RaceId, cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                Log.Information("[投票監視] 提示前オッズ更新をスキップしました (タイムアウト、DBの現在値で提示します、RaceId={RaceId})", result.RaceId);
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[投票監視] 提示前オッズ更新中に例外が発生しました。DBの現在値で提示します (RaceId={RaceId})", result.RaceId);
                return;
            }

            if (!isSuccess)
            {
                // Errors that the error-code helper classes as sync-blocking are logged as
                // warnings; other failures are logged as information only.
                if (errorCode is int code && ErrorCodes.IsSyncBlockingError(code))
                {
                    Log.Warning("[投票監視] JV-Link エラーのため提示前オッズ更新ができません。DBの現在値で提示します (RaceId={RaceId}, ErrorCode={ErrorCode})", result.RaceId, code);
                }
                else
                {
                    Log.Information("[投票監視] 提示前オッズ更新をスキップしました (取得失敗、DBの現在値で提示します、RaceId={RaceId}, ErrorCode={ErrorCode})", result.RaceId, errorCode);
                }

                return;
            }

            try
            {
                // After a successful sync, copy positive odds back onto the prediction's horses by
                // horse number and clear their odds status. Horses with no entry or a non-positive
                // value keep their old odds.
                var winOdds = _predictionService.GetWinOdds(result.RaceId);
                if (winOdds != null && winOdds.Count > 0)
                {
                    foreach (var horse in result.Horses)
                    {
                        if (winOdds.TryGetValue(horse.Umaban, out var odds) && odds > 0m)
                        {
                            horse.Odds = odds;
                            horse.OddsStatus = string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[投票監視] 取得済みオッズのDB反映中に例外が発生しました。DBの現在値で提示します (RaceId={RaceId})", result.RaceId);
            }
        }

        private bool ShowVoteConfirmationForMonitoredRace(
            IVotingPredictionSource source,
            PredictionResult result,
            IReadOnlyList<TanshoVotePlanItem> planItems,
            DateTime? raceStartTime)
        {
            // Final guards: a missing voting service, a dialog already showing, suppression,
            // maintenance or no tickets each return false, so the caller unmarks the race.
            if (_votingService == null || _presenter.IsAutomaticShowing || _isSuppressingAutoConfirmation)
            {
                return false;
            }

            if (_maintenanceState?.IsUnderMaintenance ?? false)
            {
                return false;
            }

            if (planItems.Count == 0)
            {
                return false;
            }

            var tickets = planItems.Select(p => p.Ticket).ToList();
            // Odds at presentation time, keyed by the view model's combination key for each
            // ticket.
            var oddsSnapshots = planItems.ToDictionary(
                p => VoteConfirmationViewModel.BuildCombinationKey(p.Ticket),
                p => OddsSnapshot.FromOdds(p.Odds));
            // Use the model stored on the result, falling back to the source's selected model when
            // that is empty.
            var modelName = !string.IsNullOrEmpty(result.ModelName) ? result.ModelName : source.SelectedModelName;
            var isFullAuto = IsFullAutoModeActive;
            // Captured by the refresh delegate passed last to the view model, so each refresh
            // starts from the previously refreshed time rather than the original one.
            var currentRaceStartTime = raceStartTime;

            var viewModel = new VoteConfirmationViewModel(
                tickets,
                result.RaceId,
                raceStartTime,
                _votingService,
                _voteHistoryStore,
                NowProvider,
                oddsSnapshots,
                isFullAuto,
                VoteConfirmationViewModel.DefaultAutoExecuteSeconds,
                modelName,
                _raceExclusionMemory,
                null,
                DuplicateVotePolicy.BlockRace,
                null,
                () => _maintenanceState?.IsUnderMaintenance ?? false,
                _votingSettingsProvider(),
                false,
                () => currentRaceStartTime = RefreshRaceStartTimeForConfirmation(source, result, currentRaceStartTime));
            // Outcomes reported by the dialog update _autoSkippedVoteRaceIds and
            // _autoConfirmedVoteRaceIds.
            viewModel.VoteAttemptCompleted += OnAutoVoteAttemptCompleted;
            viewModel.VoteExecutionSkipped += OnAutoVoteExecutionSkipped;

            // A refused show returns false, so the caller removes the race's mark and a later tick
            // may try again.
            if (!_presenter.TryShow(viewModel))
            {
                return false;
            }

            source.RefreshVotingPanel();
            return true;
        }

        private void OnAutoVoteAttemptCompleted(object? sender, VoteAttemptCompletedEventArgs e)
        {
            // Only results flagged as never executed change anything here.
            if (!e.Result.IsNeverExecuted)
            {
                return;
            }

            foreach (var raceId in e.RaceIds)
            {
                _autoSkippedVoteRaceIds.Add(raceId);
            }

            Log.Warning("[投票監視] 自動投票が未実行確定で終了したため、同一セッションでは見送りとして表示します (RaceIds={RaceIds}, Reason={Reason})",
                string.Join(",", e.RaceIds), e.Result.Reason);
            MonitorStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnAutoVoteExecutionSkipped(object? sender, VoteExecutionSkippedEventArgs e)
        {
            // A start-time change is not a skip: the races are unmarked so a later tick may offer
            // them again with the new time. Any other reason marks them skipped for the session.
            if (e.ReasonCode == VoteSkipReason.RaceStartChanged)
            {
                foreach (var raceId in e.RaceIds)
                {
                    _autoConfirmedVoteRaceIds.Remove(raceId);
                }

                Log.Information("[投票監視] 発走時刻の変更により確認提示を繰り延べます (RaceIds={RaceIds})", e.RaceIds);
                MonitorStatusChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            foreach (var raceId in e.RaceIds)
            {
                _autoSkippedVoteRaceIds.Add(raceId);
            }

            Log.Warning("[投票監視] 自動投票が送信前に終了したため、同一セッションでは見送りとして表示します (RaceIds={RaceIds}, ReasonCode={ReasonCode})",
                string.Join(",", e.RaceIds), e.ReasonCode);
            MonitorStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private IReadOnlyList<PredictionResult> GetMonitoredResults(IVotingPredictionSource source, IReadOnlySet<string> voteHistorySnapshot)
        {
            // Today's successful predictions from the selected model that are not in vote history,
            // not auto-skipped, not at or past their start, and not excluded by the user. With no
            // selected model the list is empty.
            var todayInt = RaceIdHelper.ToDateInt(DateTime.Today);
            var selectedModelName = source.SelectedModelName;
            var now = NowProvider();

            // IsPastRaceStartTime treats a result with no computable start as not past, so it
            // stays in the list even though the tick will not offer it.
            return source.GetAllResults()
                .Where(r => r.IsSuccess && r.RaceDate == todayInt)
                .Where(r => !string.IsNullOrEmpty(selectedModelName) && string.Equals(r.ModelName, selectedModelName, StringComparison.Ordinal))
                .Where(r => !voteHistorySnapshot.Contains(r.RaceId))
                .Where(r => !_autoSkippedVoteRaceIds.Contains(r.RaceId))
                .Where(r => !IsPastRaceStartTime(source, r, now))
                .Where(r => !_raceExclusionMemory.IsExcluded(r.RaceId))
                .ToList();
        }

        private IReadOnlyList<TanshoVotePlanItem> FilterExcludedHorses(string raceId, IReadOnlyList<TanshoVotePlanItem> planItems)
        {
            // With no excluded horses, the input list is returned as is.
            var excludedHorseNumbers = _exclusionMemory.GetExcludedHorseNumbers(raceId);
            if (excludedHorseNumbers.Count == 0)
            {
                return planItems;
            }

            return planItems.Where(p => !excludedHorseNumbers.Contains(p.Ticket.HorseNum)).ToList();
        }

        private bool HasVoteAttemptOrUnknown(string raceId)
        {
            try
            {
                // Any read error is treated as an attempt so that no confirmation dialog is shown.
                return _voteHistoryStore.HasVoteAttempt(raceId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[投票監視] 投票履歴を読めないため確認ダイアログの表示を見送ります (RaceId={RaceId})", raceId);
                return true;
            }
        }

        private DateTime? RefreshRaceStartTimeForConfirmation(IVotingPredictionSource source, PredictionResult result, DateTime? lastKnownStart)
        {
            // After Dispose or a source change, the last known start is returned unchanged.
            if (_disposed || !ReferenceEquals(_source, source))
            {
                return lastKnownStart;
            }

            // Dropping the 2 second entry forces a fresh status fetch, which updates
            // _lastKnownHassoTimes when it reports a positive time.
            _raceScheduleStatusCache.Remove(result.RaceId);
            GetRaceScheduleStatusCached(source, result.RaceId);
            // If no positive time was ever seen, keep the caller's value. A failed fetch still
            // returns a time remembered from an earlier fetch.
            if (!_lastKnownHassoTimes.TryGetValue(result.RaceId, out var hassoTime))
            {
                return lastKnownStart;
            }

            return VotingDeadlineCalculator.ComputeRaceStartTime(result.RaceDate, hassoTime);
        }

        private bool IsPastRaceStartTime(IVotingPredictionSource source, PredictionResult result, DateTime now)
        {
            var startTime = ComputeRaceStartTimeForResult(source, result);
            return startTime.HasValue && VotingDeadlineCalculator.IsAtOrPast(startTime.Value, now);
        }

        private DateTime? ComputeRaceStartTimeForResult(IVotingPredictionSource source, PredictionResult? result, bool useDisplayCache = false)
        {
            // Failed predictions have no start time.
            if (result == null || !result.IsSuccess)
            {
                return null;
            }

            var hassoTime = ResolveLatestHassoTime(source, result, useDisplayCache);
            if (!hassoTime.HasValue)
            {
                return null;
            }

            return VotingDeadlineCalculator.ComputeRaceStartTime(result.RaceDate, hassoTime.Value);
        }

        private int? ResolveLatestHassoTime(IVotingPredictionSource source, PredictionResult result, bool useDisplayCache = false)
        {
            // Fetch or reuse the schedule status first so a newer start time is in
            // _lastKnownHassoTimes before it is read.
            GetRaceScheduleStatusCached(source, result.RaceId, useDisplayCache);
            if (_lastKnownHassoTimes.TryGetValue(result.RaceId, out var knownTime))
            {
                return knownTime;
            }

            // Fallback to the prediction's StartTime string. For example, "15:40" parses to 15
            // hours 40 minutes and yields 1540. An unparsable string gives null.
            if (!TimeSpan.TryParse(result.StartTime, out var startTime))
            {
                return null;
            }

            return startTime.Hours * 100 + startTime.Minutes;
        }

        private RaceScheduleStatus? GetRaceScheduleStatusCached(IVotingPredictionSource source, string raceId, bool useDisplayCache = false)
        {
            var cache = useDisplayCache ? _raceScheduleStatusDisplayCache : _raceScheduleStatusCache;
            var ttl = useDisplayCache ? RaceScheduleStatusDisplayCacheTtl : RaceScheduleStatusCacheTtl;
            var now = NowProvider();
            // Entries younger than the TTL are reused, including a cached null status.
            if (cache.TryGetValue(raceId, out var cached) && now - cached.CapturedAt < ttl)
            {
                return cached.Status;
            }

            RaceScheduleStatus? status;
            try
            {
                status = source.GetRaceScheduleStatus(raceId);
            }
            catch (Exception ex)
            {
                // A failed fetch is logged and returns null without caching, so the next call
                // retries.
                Log.Warning(ex, "レース最新状態の取得に失敗したため、発走時刻は確認済みの時刻またはスナップショット値を使います (RaceId={RaceId})", raceId);
                return null;
            }

            cache[raceId] = (now, status);
            // Only a positive time for the attached source is remembered. Zero or null leaves any
            // earlier value in place.
            if (status?.LatestHassoTime is int latestHassoTime && latestHassoTime > 0 && ReferenceEquals(_source, source))
            {
                _lastKnownHassoTimes[raceId] = latestHassoTime;
            }

            return status;
        }

        /// <summary>
        /// 投票待機中の監視対象レース数を返す。
        /// </summary>
        public int GetMonitoredRaceCount()
        {
            var source = _source;
            // Zero when monitoring is off, no source is attached, or history is unavailable.
            if (!IsVotingMonitoringActive || source == null)
            {
                return 0;
            }

            var voteHistorySnapshot = GetVoteHistorySnapshotForCurrentTickOrFresh();
            return voteHistorySnapshot != null ? GetMonitoredResults(source, voteHistorySnapshot).Count : 0;
        }

        /// <summary>
        /// 投票監視のステータス表示文字列を組み立てる。
        /// </summary>
        public string BuildStatusText()
        {
            var source = _source;
            // The text joins the mode label, the monitored, target and prediction-waiting counts,
            // a skipped count when positive, and the next start with its venue and race number
            // when one is known.
            if (!IsVotingMonitoringActive || source == null)
            {
                return "投票監視: 停止中";
            }

            var voteHistorySnapshot = GetVoteHistorySnapshotForCurrentTickOrFresh();
            if (voteHistorySnapshot == null)
            {
                return "投票履歴を確認できません。IPATページで注意事項を確認し、履歴を保全して再開できます。";
            }

            var now = NowProvider();
            var modeLabel = IsFullAutoModeActive ? "全自動" : "半自動";
            var results = GetMonitoredResults(source, voteHistorySnapshot);
            var (targetCount, waitingCount) = ComputeTargetAndPredictionWaitingCounts(source, voteHistorySnapshot, now);
            var countText = $"投票待機中 {results.Count} / 投票対象 {targetCount} / 予測待機中 {waitingCount}";
            var skippedCount = CountAutoVoteSkippedRaces(source, voteHistorySnapshot);
            if (skippedCount > 0)
            {
                countText += $" / 自動投票見送り {skippedCount}";
            }

            if (results.Count == 0)
            {
                return $"{modeLabel}: {countText}";
            }

            // 発走時刻を算出できないレースを除外してから次の発走を求める
            var nextRace = results
                .Select(r => (Result: r, Start: ComputeRaceStartTimeForResult(source, r)))
                .Where(x => x.Start.HasValue)
                .OrderBy(x => x.Start!.Value)
                .FirstOrDefault();
            // The next race is the monitored result with the earliest computable start. When none
            // has one, the tuple is default and its Result is null.
            if (nextRace.Result == null)
            {
                return $"{modeLabel}: {countText}";
            }

            // The venue name is derived from the result's course code.
            var venueName = RaceCourseCodeExtensions.GetName(RaceCourseCodeExtensions.ParseFromJvData(nextRace.Result.JyoCd));
            return $"{modeLabel}: {countText} / 次の発走{nextRace.Start:HH:mm} {venueName} {nextRace.Result.RaceNum}R";
        }

        private (int targetCount, int waitingCount) ComputeTargetAndPredictionWaitingCounts(
            IVotingPredictionSource source,
            IReadOnlySet<string> voteHistorySnapshot,
            DateTime now)
        {
            var today = DateTime.Today;
            var todayInt = RaceIdHelper.ToDateInt(today);
            var selectedModelName = source.SelectedModelName;
            // Prediction presence here is not limited to today, but the race loop below is.
            var targetRaceIdsWithPrediction = string.IsNullOrEmpty(selectedModelName)
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(source.GetAllResults()
                    .Where(r => r.IsSuccess && string.Equals(r.ModelName, selectedModelName, StringComparison.Ordinal))
                    .Select(r => r.RaceId), StringComparer.Ordinal);

            int targetCount = 0;
            int waitingCount = 0;
            foreach (var race in source.Races)
            {
                // These filters mirror GetMonitoredResults, plus the entry-list, plan,
                // model-filter and finished-data checks. A race with no computable start still
                // counts as a target.
                if (race.RaceData.RaceDate != todayInt) continue;
                if (race.IsCancelled) continue;
                if (race.IsEntryListPending) continue;
                if (race.IsLockedByPlan) continue;
                if (race.IsExcludedByFilter) continue;
                if (IsRaceFinishedByDataKubun(race.RaceData.DataKubun)) continue;
                if (_raceExclusionMemory.IsExcluded(race.RaceId)) continue;
                if (voteHistorySnapshot.Contains(race.RaceId)) continue;
                if (_autoSkippedVoteRaceIds.Contains(race.RaceId)) continue;

                var startTime = ComputeRaceStartTimeForRace(source, race);
                if (startTime.HasValue && VotingDeadlineCalculator.IsAtOrPast(startTime.Value, now)) continue;
                targetCount++;
                // A target is waiting when horse weight is not yet available or the selected model
                // has no successful result for it.
                if (!race.IsHorseWeightAvailable || !targetRaceIdsWithPrediction.Contains(race.RaceId))
                {
                    waitingCount++;
                }
            }
            return (targetCount, waitingCount);
        }

        /// <summary>
        /// 投票待機中・投票対象・予測待機中の件数を返す。
        /// </summary>
        public (int total, int pending, int waiting) GetStatusBreakdown()
        {
            var source = _source;
            // Returns the monitored count, the target count and the prediction-waiting count, in
            // that order. All three are zero when monitoring is off, no source is attached, or
            // history is unavailable.
            if (!IsVotingMonitoringActive || source == null)
            {
                return (0, 0, 0);
            }

            var voteHistorySnapshot = GetVoteHistorySnapshotForCurrentTickOrFresh();
            if (voteHistorySnapshot == null)
            {
                return (0, 0, 0);
            }

            var total = GetMonitoredResults(source, voteHistorySnapshot).Count;

            var (targetCount, waitingCount) = ComputeTargetAndPredictionWaitingCounts(source, voteHistorySnapshot, NowProvider());

            return (total, targetCount, waitingCount);
        }

        /// <summary>
        /// 自動投票を見送ったレース数を返す。
        /// </summary>
        public int GetAutoVoteSkippedRaceCount()
        {
            var source = _source;
            if (!IsVotingMonitoringActive || source == null)
            {
                return 0;
            }

            var voteHistorySnapshot = GetVoteHistorySnapshotForCurrentTickOrFresh();
            return voteHistorySnapshot == null ? 0 : CountAutoVoteSkippedRaces(source, voteHistorySnapshot);
        }

        private int CountAutoVoteSkippedRaces(IVotingPredictionSource source, IReadOnlySet<string> voteHistorySnapshot)
        {
            // Counts skipped races in the source's current list that have not since appeared in
            // vote history.
            return source.Races.Count(r => _autoSkippedVoteRaceIds.Contains(r.RaceId) && !voteHistorySnapshot.Contains(r.RaceId));
        }

        /// <summary>
        /// レースごとの監視状態の一覧を発走時刻順に組み立てる。
        /// </summary>
        public IReadOnlyList<MonitoredRaceSummary> BuildMonitoredRaceSummaries()
        {
            // Unlike the count methods, this does not require monitoring to be on. Each listed
            // race except those waiting for an entry list gets one summary, whose status is the
            // first matching rule below.
            var source = _source;
            if (source == null)
            {
                return Array.Empty<MonitoredRaceSummary>();
            }

            var today = DateTime.Today;
            var todayInt = RaceIdHelper.ToDateInt(today);
            var voteHistorySnapshot = GetVoteHistorySnapshotForCurrentTickOrFresh();
            var now = NowProvider();
            var selectedModelName = source.SelectedModelName;
            var summaries = new List<MonitoredRaceSummary>();

            // When a race has several successful results for the model, the first one is used.
            var predictionsByRaceId = string.IsNullOrEmpty(selectedModelName)
                ? new Dictionary<string, PredictionResult>(StringComparer.Ordinal)
                : source.GetAllResults()
                    .Where(r => r.IsSuccess && string.Equals(r.ModelName, selectedModelName, StringComparison.Ordinal))
                    .GroupBy(r => r.RaceId, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var race in source.Races)
            {
                if (race.IsEntryListPending)
                {
                    continue;
                }

                var raceName = $"{race.CourseName} {race.RaceNum}R";
                var isRaceEligibleForVoting = !_raceExclusionMemory.IsExcluded(race.RaceId);
                predictionsByRaceId.TryGetValue(race.RaceId, out var result);
                // The start time comes from the prediction's path when a result exists and from
                // race data otherwise, both through the 20 second display cache.
                var startTime = result != null
                    ? ComputeRaceStartTimeForResult(source, result, useDisplayCache: true)
                    : ComputeRaceStartTimeForRace(source, race, useDisplayCache: true);

                // Without readable history, every race is shown as HistoryUnavailable.
                if (voteHistorySnapshot == null)
                {
                    summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m,
                        MonitoredRaceStatus.HistoryUnavailable, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0));
                    continue;
                }

                if (voteHistorySnapshot.Contains(race.RaceId))
                {
                    // Voted races are resolved from their history entries and the race's schedule
                    // status. Winners are used only when the status reports scratch information,
                    // while refunds are used whenever present.
                    var succeededEntriesForRace = GetVoteEntriesForCurrentTickOrFresh(race.RaceId);
                    var scheduleStatus = GetRaceScheduleStatusCached(source, race.RaceId, true);
                    var isScratchInfoAvailable = scheduleStatus?.IsScratchInfoAvailable == true;
                    var winnerUmabans = isScratchInfoAvailable ? scheduleStatus!.WinnerUmabans : Array.Empty<int>();
                    var refundUmabans = scheduleStatus?.RefundUmabans ?? Array.Empty<int>();
                    // && binds tighter than ||, so this reads: cancelled in the race list, or a
                    // non-null data code that JvCodeConverter judges invalid.
                    var isRaceCancelled = race.IsCancelled ||
                                          scheduleStatus?.DataKubun != null &&
                                          JvCodeConverter.IsRaceInvalid(scheduleStatus.DataKubun);
                    var (outcome, resolvedTickets, payoutTotal, refundTotal) = BuildVotedSummaryData(race.RaceId, succeededEntriesForRace, result, winnerUmabans, refundUmabans, isRaceCancelled);
                    summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m,
                        MonitoredRaceStatus.Voted, isRaceEligibleForVoting, resolvedTickets, outcome, payoutTotal, refundTotal));
                    continue;
                }

                // The remaining rules are checked in this order. For example, a cancelled race
                // that is also plan-locked shows Cancelled, and a future-dated race shows
                // WaitingForHorseWeight before any deadline check.
                if (_autoSkippedVoteRaceIds.Contains(race.RaceId)) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.AutoVoteSkipped, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (race.IsCancelled) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.Cancelled, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (race.IsLockedByPlan) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.LockedByPlan, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (race.IsExcludedByFilter) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.ModelFilterExcluded, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (race.RaceData.RaceDate > todayInt) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.WaitingForHorseWeight, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (IsRaceFinishedByDataKubun(race.RaceData.DataKubun)) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.Concluded, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (startTime.HasValue && VotingDeadlineCalculator.IsAtOrPast(startTime.Value, now)) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.DeadlinePassed, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (!race.IsHorseWeightAvailable) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.WaitingForHorseWeight, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                if (result == null) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.WaitingForPrediction, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }
                // User exclusion is checked only after a prediction exists, so an excluded race
                // that matched an earlier rule shows that status instead.
                if (!isRaceEligibleForVoting) { summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime, 0, 0m, MonitoredRaceStatus.ExcludedByUser, isRaceEligibleForVoting, null, MonitoredRaceVoteOutcome.NotApplicable, null, 0)); continue; }

                var horses = source.BuildHorsePredictionItems(result);
                var planItems = FilterExcludedHorses(race.RaceId, AutoVoteTicketBuilder.Build(result, horses));
                // A monitored race lists its planned tickets with current odds and an unresolved
                // outcome. The ticket count and stake total come from the same filtered plan.
                var ticketDetails = planItems
                    .Select(p => new MonitoredRaceTicketDetail(VoteTicket.GetIpatGoCode(p.Ticket.TicketType), p.Ticket.Combination, p.HorseName, p.Odds, p.Ticket.Amount, MonitoredRaceTicketOutcome.Unresolved, null))
                    .ToList();
                summaries.Add(new MonitoredRaceSummary(race.RaceId, raceName, startTime,
                    planItems.Count, planItems.Sum(p => p.Ticket.Amount), MonitoredRaceStatus.Monitoring, isRaceEligibleForVoting, ticketDetails,
                    MonitoredRaceVoteOutcome.NotApplicable, null, 0));
            }

            // Races without a start time sort last, and OrderBy keeps source order among equal
            // times.
            return summaries.OrderBy(s => s.StartTime ?? DateTime.MaxValue).ToList();
        }

        private DateTime? ComputeRaceStartTimeForRace(IVotingPredictionSource source, RaceListItem race, bool useDisplayCache = false)
        {
            // Uses the remembered start time when known, otherwise the race data time. Zero or
            // negative means unknown.
            GetRaceScheduleStatusCached(source, race.RaceId, useDisplayCache);
            var hassoTime = _lastKnownHassoTimes.TryGetValue(race.RaceId, out var knownTime) ? knownTime : race.RaceData.HassoTime;
            if (hassoTime <= 0)
            {
                return null;
            }

            return VotingDeadlineCalculator.ComputeRaceStartTime(race.RaceData.RaceDate, hassoTime);
        }

        /// <summary>
        /// Data codes 3 to 7 are treated as finished by the counts, the summaries and the auto-off
        /// check.
        /// </summary>
        private static bool IsRaceFinishedByDataKubun(string? dataKubun) =>
            dataKubun is "3" or "4" or "5" or "6" or "7";

        /// <summary>
        /// 投票済みレースの結果・券種明細・払戻額・返還額を組み立てる。
        /// </summary>
        private (MonitoredRaceVoteOutcome Outcome, IReadOnlyList<MonitoredRaceTicketDetail> Tickets, int? Payout, int Refund) BuildVotedSummaryData(
            string raceId,
            IReadOnlyList<VoteHistoryEntry> entries,
            PredictionResult? result,
            IReadOnlyList<int> winnerUmabans,
            IReadOnlyList<int> refundUmabans,
            bool isRaceCancelled)
        {
            // No entries gives Unresolved with no tickets.
            if (entries == null || entries.Count == 0)
            {
                return (MonitoredRaceVoteOutcome.Unresolved, Array.Empty<MonitoredRaceTicketDetail>(), null, 0);
            }

            // 馬番から馬名を参照するための辞書（PredictionResult に保持）
            var horseNamesByNum = result?.Horses?
                .GroupBy(h => h.Umaban)
                .ToDictionary(g => g.Key, g => g.First().HorseName) ?? new Dictionary<int, string>();

            // Entries split into confirmed successes and uncertain ones (pending or unknown
            // status). Entries in neither group are shown only when nothing succeeded and nothing
            // is uncertain.
            var succeededEntries = entries.Where(e => !e.IsPending && e.Status == VoteResultStatus.Success).ToList();
            var uncertainEntries = entries.Where(e => e.IsPending || e.Status == VoteResultStatus.Unknown).ToList();

            if (succeededEntries.Count == 0)
            {
                var displayEntries = uncertainEntries.Count > 0 ? uncertainEntries : entries;
                var preTickets = displayEntries
                    .SelectMany(e => BuildTicketDetailsWithoutOutcome(e, horseNamesByNum))
                    .ToList();
                return (MonitoredRaceVoteOutcome.AttemptPending, preTickets, null, 0);
            }

            var (outcome, resolvedTickets, payoutTotal, refundTotal) = BuildOutcomeFromSucceededEntries(
                raceId, succeededEntries, horseNamesByNum, winnerUmabans, refundUmabans, isRaceCancelled);

            if (uncertainEntries.Count == 0)
            {
                return (outcome, resolvedTickets, payoutTotal, refundTotal);
            }

            // Uncertain tickets are appended unresolved. A hit becomes WinAttemptPending with the
            // payout withheld and the refund kept; anything else becomes AttemptPending with no
            // refund.
            var mergedTickets = resolvedTickets
                .Concat(uncertainEntries.SelectMany(e => BuildTicketDetailsWithoutOutcome(e, horseNamesByNum)))
                .ToList();

            var mergedOutcome = outcome is MonitoredRaceVoteOutcome.Hit or MonitoredRaceVoteOutcome.WinAttemptPending
                ? MonitoredRaceVoteOutcome.WinAttemptPending
                : MonitoredRaceVoteOutcome.AttemptPending;
            var mergedRefund = mergedOutcome == MonitoredRaceVoteOutcome.WinAttemptPending ? refundTotal : 0;

            return (mergedOutcome, mergedTickets, null, mergedRefund);
        }

        /// <summary>
        /// 成功した投票の券種ごとに結果を判定し、レース全体の結果を決める。
        /// </summary>
        private (MonitoredRaceVoteOutcome Outcome, IReadOnlyList<MonitoredRaceTicketDetail> Tickets, int? Payout, int Refund) BuildOutcomeFromSucceededEntries(
            string raceId,
            IReadOnlyList<VoteHistoryEntry> succeededEntries,
            IReadOnlyDictionary<int, string> horseNamesByNum,
            IReadOnlyList<int> winnerUmabans,
            IReadOnlyList<int> refundUmabans,
            bool isRaceCancelled)
        {
            // The ticket summaries of all successful entries are combined in entry order.
            var combinedEntry = new VoteHistoryEntry
            {
                TicketSummaries = succeededEntries.SelectMany(e => e.TicketSummaries ?? Enumerable.Empty<string>()).ToList()
            };
            var resolvedTickets = new List<MonitoredRaceTicketDetail>();
            var hasUnknownResult = false;
            var hasHit = false;
            var hasPayoutUnavailable = false;
            var hasRefunded = false;
            var payoutTotal = 0;
            var refundTotal = 0;

            foreach (var summary in combinedEntry.TicketSummaries ?? Enumerable.Empty<string>())
            {
                string typeCode;
                IReadOnlyList<int> umabans;
                int amount;
                // Summaries that do not parse are skipped without a log entry.
                if (!IpatGoTicketFormatter.TryParseTicketCombination(summary, out typeCode, out umabans, out amount))
                {
                    continue;
                }

                var isSingleHorse = umabans.Count == 1;
                var resolvedHorseName = isSingleHorse && horseNamesByNum.TryGetValue(umabans[0], out var name) ? name : string.Empty;

                // A cancelled race refunds every parsed ticket in full, whatever its type.
                if (isRaceCancelled)
                {
                    hasRefunded = true;
                    refundTotal += amount;
                    resolvedTickets.Add(new MonitoredRaceTicketDetail(typeCode, umabans, resolvedHorseName, null, amount, MonitoredRaceTicketOutcome.Refunded, null));
                    continue;
                }

                if (!isSingleHorse || !TicketOutcomeHandlers.TryGetValue(typeCode, out var handler))
                {
                    resolvedTickets.Add(new MonitoredRaceTicketDetail(typeCode, umabans, resolvedHorseName, null, amount, MonitoredRaceTicketOutcome.UnsupportedTicketType, null));
                    continue;
                }

                var umaban = umabans[0];
                // The resolver gets the cached payout lookup, so payouts are fetched only for
                // hits.
                var outcomeResolution = handler(raceId, umaban, amount, winnerUmabans, refundUmabans, isRaceCancelled, GetTanshoPayoutsCached);

                // Miss is not tallied, so a race whose tickets all miss ends as NoPayout.
                switch (outcomeResolution.Outcome)
                {
                    case MonitoredRaceTicketOutcome.Hit:
                        if (outcomeResolution.Payout.HasValue)
                        {
                            payoutTotal += outcomeResolution.Payout.Value;
                            hasHit = true;
                        }
                        else
                            hasPayoutUnavailable = true;
                        break;
                    case MonitoredRaceTicketOutcome.Refunded:
                        hasRefunded = true;
                        refundTotal += amount;
                        break;
                    case MonitoredRaceTicketOutcome.Unresolved:
                        hasUnknownResult = true;
                        break;
                }

                resolvedTickets.Add(new MonitoredRaceTicketDetail(typeCode, umabans, resolvedHorseName, null, amount, outcomeResolution.Outcome, outcomeResolution.Payout));
            }

            if (resolvedTickets.Count == 0)
            {
                return (MonitoredRaceVoteOutcome.Unresolved, Array.Empty<MonitoredRaceTicketDetail>(), null, 0);
            }

            // The overall outcome is chosen by precedence: all unsupported, then any unresolved,
            // then any hit with a payout (WinAttemptPending if some tickets are unsupported), then
            // a hit without a payout, then any unsupported, then all refunded, otherwise NoPayout.
            // For example, a 750 hit plus a miss gives Hit with payout 750.
            var hasUnsupported = resolvedTickets.Any(d => d.Outcome == MonitoredRaceTicketOutcome.UnsupportedTicketType);
            if (resolvedTickets.All(d => d.Outcome == MonitoredRaceTicketOutcome.UnsupportedTicketType))
            {
                return (MonitoredRaceVoteOutcome.UnsupportedTicketType, resolvedTickets, null, 0);
            }

            if (hasUnknownResult)
            {
                return (MonitoredRaceVoteOutcome.Unresolved, resolvedTickets, null, 0);
            }

            if (hasHit)
            {
                return hasUnsupported
                    ? (MonitoredRaceVoteOutcome.WinAttemptPending, resolvedTickets, null, refundTotal)
                    : (MonitoredRaceVoteOutcome.Hit, resolvedTickets, payoutTotal, refundTotal);
            }

            if (hasPayoutUnavailable)
            {
                return (MonitoredRaceVoteOutcome.WinAttemptPending, resolvedTickets, null, refundTotal);
            }

            if (hasUnsupported)
            {
                return (MonitoredRaceVoteOutcome.UnsupportedTicketType, resolvedTickets, null, 0);
            }

            if (hasRefunded && resolvedTickets.All(d => d.Outcome == MonitoredRaceTicketOutcome.Refunded))
            {
                return (MonitoredRaceVoteOutcome.Refunded, resolvedTickets, null, 0);
            }

            return (MonitoredRaceVoteOutcome.NoPayout, resolvedTickets, null, 0);
        }

        /// <summary>
        /// 投票履歴の券種明細を結果未判定のまま組み立てる。
        /// </summary>
        private static List<MonitoredRaceTicketDetail> BuildTicketDetailsWithoutOutcome(VoteHistoryEntry entry, IReadOnlyDictionary<int, string> horseNamesByNum)
        {
            var tickets = new List<MonitoredRaceTicketDetail>();
            // Same parsing as BuildOutcomeFromSucceededEntries, but every ticket is left
            // Unresolved with no payout.
            foreach (var summary in entry.TicketSummaries ?? Enumerable.Empty<string>())
            {
                string typeCode;
                IReadOnlyList<int> umabans;
                int amount;
                if (!IpatGoTicketFormatter.TryParseTicketCombination(summary, out typeCode, out umabans, out amount))
                {
                    continue;
                }
                var horseName = umabans.Count == 1 && horseNamesByNum.TryGetValue(umabans[0], out var name) ? name : string.Empty;
                tickets.Add(new MonitoredRaceTicketDetail(typeCode, umabans, horseName, null, amount, MonitoredRaceTicketOutcome.Unresolved, null));
            }
            return tickets;
        }

        /// <summary>
        /// 単勝払戻金額を取得する。取得済みの値は保持し、未取得の場合は一定時間再取得しない。
        /// </summary>
        private IReadOnlyDictionary<int, int>? GetTanshoPayoutsCached(string raceId)
        {
            // Returns null when there is no sync service.
            if (_rcvnSyncService == null)
            {
                return null;
            }

            var now = NowProvider();
            if (_tanshoPayoutCache.TryGetValue(raceId, out var cached))
            {
                // For example, a null fetched at 10:00:00 is returned again at 10:00:20 and
                // refetched at 10:00:30 or later. A non-null result is reused until the cache is
                // cleared.
                if (cached.Payouts != null ||
                    (now - cached.CapturedAt) < TanshoPayoutCacheTtl)
                {
                    return cached.Payouts;
                }
            }

            IReadOnlyDictionary<int, int>? TanshoPayouts;
            try
            {
                TanshoPayouts = _rcvnSyncService.GetTanshoPayouts(raceId);
            }
            catch (Exception ex)
            {
                // A failing lookup is cached as null, so it is retried only after the TTL.
                Log.Warning(ex, "単勝払戻金額の取得に失敗しました (RaceId={RaceId})", raceId);
                TanshoPayouts = null;
            }

            _tanshoPayoutCache[raceId] = (now, TanshoPayouts);

            return TanshoPayouts;
        }

        private void EnsureAutoOffTargetRaceDateInitialized(IVotingPredictionSource source, DateTime now)
        {
            // Computed once per activation. With no races, or none dated today or later, it stays
            // null and is retried on the next call.
            if (_autoOffTargetRaceDate != null) 
                return;

            var races = source.Races;
            if (races.Count == 0)
                return;

            // Here today comes from the injected clock. With today as D and races dated D and D+1,
            // the target becomes D.
            var todayInt = RaceIdHelper.ToDateInt(now);
            var upcomingRaceDates = races
                .Select(race => race.RaceData.RaceDate)
                .Where(raceDate => raceDate >= todayInt)
                .ToList();

            if (upcomingRaceDates.Count == 0)
                return;

            _autoOffTargetRaceDate = upcomingRaceDates.Min();
        }

        /// <summary>
        /// 自動OFFの対象日までのレースが全て終了したかを判定する。
        /// </summary>
        private bool AreAllTargetRacesConcludedForAutoOff(
            IVotingPredictionSource source,
            IReadOnlySet<string> voteHistorySnapshot,
            DateTime now)
        {
            EnsureAutoOffTargetRaceDateInitialized(source, now);
            // With no target date, auto-off is not requested.
            if (_autoOffTargetRaceDate is not int targetRaceDate) return false;

            // The targets include every listed race dated on or before the target date, earlier
            // dates included.
            var targetRaces = source.Races
                .Where(race => race.RaceData.RaceDate <= targetRaceDate)
                .ToList();

            // An empty target set counts as concluded.
            if (targetRaces.Count == 0) return true;

            return targetRaces.All(race => IsRaceConcludedForAutoOff(
                source, race, voteHistorySnapshot, now));
        }

        /// <summary>
        /// レースが中止・投票済み・確定済み・発走時刻超過のいずれかかを判定する。
        /// </summary>
        private bool IsRaceConcludedForAutoOff(
            IVotingPredictionSource source,
            RaceListItem race,
            IReadOnlySet<string> voteHistorySnapshot,
            DateTime now)
        {
            // A race counts as concluded when it is cancelled, in vote history, finished by data
            // code, or at or past a known start. An unknown start keeps it open, which blocks
            // auto-off.
            if (race.IsCancelled) return true;
            if (voteHistorySnapshot.Contains(race.RaceId)) return true;

            if (IsRaceFinishedByDataKubun(race.RaceData.DataKubun))
            {
                return true;
            }

            var startTime = ComputeRaceStartTimeForRace(source, race);
            return startTime.HasValue && VotingDeadlineCalculator.IsAtOrPast(startTime.Value, now);
        }

        public void Dispose()
        {
            // Stops the timer. Ticks and RefreshRaceStartTimeForConfirmation check _disposed and
            // return early afterwards.
            if (_disposed) return;
            _timer?.Dispose();
            _disposed = true;
        }
    }
}
