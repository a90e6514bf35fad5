/*
 * While "follow all races" is on, this class keeps predicting races that have no result yet for
 * the selected model. It does this one race at a time through a private AutoPredictionCoordinator
 * queue. The queue is filled by TryRunFollowUpAutoPredictions, which runs on a weight-announcement
 * refresh, when following is switched back on, or when the execution gate is released.
 * RunFollowUpAutoPredictionQueueAsync drains the queue. Each race goes through
 * RunSinglePredictionCoreAsync, which does its setup in one UI-thread dispatch, awaits the runner,
 * and then merges results on the UI thread. The result is merged only if the model and race list
 * still match what they were at the start. Status mirrors the progress of the race whose id is
 * held in _statusRaceId.
 */
using JvLinkWrapper.Models;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Infrastructure;
using GalreMex.Services.Events;
using GalreMex.Services.Prediction;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 「全レース追従」オンの間、予測済みでないレースを自動予測キューに積んで順次予測する。
/// 既に予測済みのレースは再実行しない。
/// </summary>
public sealed class PredictionFollowUpCoordinator : IDisposable
{
    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly IDispatcher _dispatcher;
    private readonly RaceListManager RaceList;
    private readonly PredictionModelSelector ModelSelector;
    private readonly PredictionResultManager Results;
    private readonly PredictionSessionState _session;
    private readonly PredictionPostProcessor _post;
    private readonly PredictionRunner _runner;
    private readonly PredictionNotificationCoordinator _notifications;
    private readonly PredictionExecutionGate _executionGate;
    /// <summary>
    /// This queue and run-state holder is shared by every path that adds work or drains it.
    /// </summary>
    private readonly AutoPredictionCoordinator _followUpAutoPredict = new();
    /// <summary>
    /// Bumped on each resume request. The drain loop compares it before and after a pass to decide
    /// whether to go round again.
    /// </summary>
    private int _followUpResumeRequests;
    /// <summary>
    /// Set when following is switched off. The next switch-on then rescans for the targets that
    /// were discarded.
    /// </summary>
    private bool _rescanOnNextFollowStart;
    private bool _disposed;
    /// <summary>
    /// The race whose progress Status is currently showing. Completion updates Status only for this
    /// race.
    /// </summary>
    private string? _statusRaceId;
    public PredictionFollowUpStatus Status { get; } = new();

    /// <summary>
    /// Counts as active while a race is in flight or any entries are still pending.
    /// </summary>
    public bool IsActive => _followUpAutoPredict.IsRunning || _followUpAutoPredict.PendingCount > 0;
    public bool IsRunning => _followUpAutoPredict.IsRunning;

    public PredictionFollowUpCoordinator(
        IRcvnSyncService sync,
        IDispatcher dispatcher,
        RaceListManager races,
        PredictionModelSelector models,
        PredictionResultManager results,
        PredictionSessionState session,
        PredictionPostProcessor post,
        PredictionRunner runner,
        PredictionNotificationCoordinator notifications,
        PredictionExecutionGate executionGate)
    {
        _rcvnSyncService = sync;
        _dispatcher = dispatcher;
        RaceList = races;
        ModelSelector = models;
        Results = results;
        _session = session;
        _post = post;
        _runner = runner;
        _notifications = notifications;
        _executionGate = executionGate;

        // The gate may be null. Dispose checks for null in the same way before unsubscribing.
        if (_executionGate is not null)
            _executionGate.Released += OnGateReleased;
        RaceList.PropertyChanged += OnRaceListChanged;
        // Brings Status into line with the current follow flag, because no change event will
        // arrive for the initial state.
        Status.SetFollowing(RaceList.IsFollowingAllRaces);
    }

    private void OnRaceListChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RaceListManager.IsFollowingAllRaces)) return;

        bool following = RaceList.IsFollowingAllRaces;
        if (!following)
        {
            // The pending entries are dropped, but a prediction already in flight is left to
            // finish.
            _followUpAutoPredict.DiscardPendingKeepingInFlight();
            _rescanOnNextFollowStart = true;
        }
        Status.SetFollowing(following);

        // The rescan runs only after a previous switch-off. At construction the flag is false, so
        // following that is already on does not trigger a scan here.
        if (following && _rescanOnNextFollowStart)
        {
            _rescanOnNextFollowStart = false;
            // 追従再オン時は、オフの間に破棄した対象を再スキャンする。
            // 予測済みガードで二重予測は防ぐ。
            TryRunFollowUpAutoPredictions("全レース追従の再開");
        }
    }

    private void OnGateReleased(object? sender, EventArgs e)
        => ResumeFollowUpAutoPredictionsIfPending();

    public void Dispose()
    {
        _disposed = true;
        RaceList.PropertyChanged -= OnRaceListChanged;
        if (_executionGate is not null)
            _executionGate.Released -= OnGateReleased;
        _followUpAutoPredict.DiscardPendingKeepingInFlight();
    }

    /// <summary>
    /// 馬体重発表などを受信したとき、可用性を最新化して自動予測を試みる。
    /// </summary>
    public void RefreshAvailabilityAndRunFollowUpAutoPredictions()
    {
        // If the availability refresh throws, the scan is skipped entirely. This avoids queuing
        // targets based on stale availability.
        try
        {
            // 馬体重発表（RCVN）を反映するためキャッシュを破棄し、
            // レースの可用性を最新化してから走査する
            _rcvnSyncService.ClearAvailabilityCache();
            _post.UpdateRaceAvailability();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[全レース追従] 馬体重発表イベント受信後の可用性更新に失敗しました");
            return;
        }
        TryRunFollowUpAutoPredictions("馬体重発表イベント");
    }

    /// <summary>
    /// 追従オン中であれば、予測済みでないレースを自動予測キューに積んで順次実行する。
    /// モデル未選択・使用不可の場合は何もせず、次回のイベント時に再試行される。
    /// </summary>
    public void TryRunFollowUpAutoPredictions(string reason)
    {
        // 追従オン中のみ動作する自動機能
        if (!RaceList.IsFollowingAllRaces) return;
        if (!ModelSelector.HasSelectedModel)
        {
            Log.Information("[全レース追従] 自動予測をスキップ ({Reason}): モデル未選択", reason);
            return;
        }
        if (!ModelSelector.IsModelUsableForPrediction)
        {
            Log.Information("[全レース追従] 自動予測をスキップ ({Reason}): モデルが使用不可: {BlockReason}",
                reason, ModelSelector.SelectionBlockReason);
            // The status message is overwritten only when there is a non-empty runtime block
            // reason.
            string? blockReason = ModelSelector.RuntimeBlockReason;
            if (!string.IsNullOrEmpty(blockReason))
                _session.StatusMessage = blockReason;
            return;
        }

        // 現時点の自動予測対象を取る。
        var targets = SelectFollowUpAutoPredictTargets();
        if (targets.Count > 0)
        {
            Log.Information("[全レース追従] 自動予測をキューへ追加 ({Reason}): {RaceIds}",
                reason, string.Join(",", targets));
            _followUpAutoPredict.EnqueueIfNew(targets);
        }
        // Work that was already pending is still drained even when this scan added nothing new.
        if (_followUpAutoPredict.PendingCount == 0) return;

        // This call is fire-and-forget. The drain method catches and logs its own exceptions.
        _ = RunFollowUpAutoPredictionQueueAsync();
    }

    /// <summary>
    /// 全レース追従で自動予測すべきレースを選定する（UIスレッドから呼ぶ）。
    /// 選択中かつグレーアウトされていない、予測済みでないレースを対象とする。
    /// </summary>
    private IReadOnlyList<string> SelectFollowUpAutoPredictTargets()
    {
        // The result check uses the currently selected model's name, which can be null.
        string? modelName = ModelSelector.SelectedModel?.Name;
        IReadOnlyList<string> eligibleRaceIds = AutoPredictionCoordinator.SelectEligibleRaceIds(
            RaceList.Races,
            today: DateTime.Today,
            raceId => Results.HasResultForRace(raceId, modelName),
            _ => false);
        if (eligibleRaceIds.Count == 0)
            return Array.Empty<string>();

        // The filter keeps the order of RaceList.Races, and only races the user has selected and
        // that are not grayed out pass it.
        var eligibleIds = new HashSet<string>(eligibleRaceIds, StringComparer.Ordinal);
        return RaceList.Races
            .Where(r => eligibleIds.Contains(r.RaceId) && r.IsSelected && !r.IsGrayedOut)
            .Select(r => r.RaceId)
            .ToList();
    }

    /// <summary>
    /// 保留中または実行中の自動予測があれば、UIスレッドへ非同期に積んで処理を再開する。
    /// </summary>
    public void ResumeFollowUpAutoPredictionsIfPending()
    {
        // The early exit here happens when nothing is pending and nothing is in flight.
        if (_disposed || (_followUpAutoPredict.PendingCount == 0
            && _followUpAutoPredict.CurrentRaceId is null)) return;

        // The counter is incremented before dispatching so that a drain loop already running sees
        // the change and makes another pass.
        Interlocked.Increment(ref _followUpResumeRequests);
        _dispatcher.BeginInvoke(() =>
        {
            // The state is checked again on the UI thread, because the queue may have emptied or
            // the object may have been disposed since the request was made.
            if (_disposed || _followUpAutoPredict.PendingCount == 0) return;
            _ = RunFollowUpAutoPredictionQueueAsync();
        });
    }

    private async Task RunFollowUpAutoPredictionQueueAsync()
    {
        // This prevents a second drain from starting while one is already processing.
        if (_followUpAutoPredict.IsRunning) return;
        try
        {
            int observedResumeRequests;
            do
            {
                // A snapshot is taken before each pass so that a resume that arrives during the
                // pass can be detected afterwards.
                observedResumeRequests = Volatile.Read(ref _followUpResumeRequests);
                await _followUpAutoPredict.ProcessAsync(
                    canProceedNow: () => !_disposed
                        && RaceList.IsFollowingAllRaces
                        && _session.CanExecute
                        && ModelSelector.HasSelectedModel
                        && ModelSelector.IsModelUsableForPrediction,
                    predictRaceAsync: RunSinglePredictionForFollowUpAsync);
                // 処理中に再開要求が来て保留が残っている場合は再度処理する。
            }
            // Loops again only if a resume request came in during the pass and work remains,
            // avoiding a busy loop when canProceedNow stops processing.
            while (!_disposed && _followUpAutoPredict.PendingCount > 0
                && Volatile.Read(ref _followUpResumeRequests) != observedResumeRequests);
        }
        catch (Exception ex)
        {
            // Errors are logged instead of thrown, because the callers discard this task.
            Log.Error(ex, "[全レース追従] 自動予測キューの処理中にエラーが発生しました");
        }
    }

    private async Task<PredictionRunOutcome> RunSinglePredictionForFollowUpAsync(string raceId)
    {
        // The outcome starts as Failure so that, if the core method throws, the finally block
        // still marks Status as incomplete.
        PredictionRunOutcome outcome = PredictionRunOutcome.Failure;
        try
        {
            return outcome = await RunSinglePredictionCoreAsync(raceId);
        }
        finally
        {
            _dispatcher.Invoke(() =>
            {
                // Status is changed only if it still shows this race and is running or waiting. A
                // GateBusy outcome puts Status into the waiting state; any other outcome completes
                // it.
                if (_disposed || _statusRaceId != raceId || (!Status.IsRunning && !Status.IsWaiting)) return;
                if (outcome == PredictionRunOutcome.GateBusy)
                    Status.WaitForExecution();
                else
                    Status.Complete(outcome == PredictionRunOutcome.Success);
            });
        }
    }

    private async Task<PredictionRunOutcome> RunSinglePredictionCoreAsync(string raceId)
    {
        RaceListItem? target = null;
        string? modelName = null;
        IReadOnlyList<PredictionEventInfo> weightAnnouncementsAtStart = Array.Empty<PredictionEventInfo>();
        IReadOnlyList<PredictionResult> otherResults = Array.Empty<PredictionResult>();
        string? preferredDisplayRaceId = null;

        // 準備を1回のUIディスパッチにまとめる。
        using var displaySelectionSubscription = new EventSubscriptionManager();
        PredictionRunOutcome? earlyOutcome = null;
        _dispatcher.Invoke(() =>
        {
            // If the race has vanished or is grayed out, the method ends early with Failure.
            target = RaceList.Races.FirstOrDefault(r => r.RaceId == raceId);
            if (target is null || target.IsGrayedOut)
            {
                Log.Warning("[全レース追従] 自動予測をスキップ: 対象レースが選択可能でない (RaceId={RaceId})", raceId);
                earlyOutcome = PredictionRunOutcome.Failure;
                return;
            }
            modelName = ModelSelector.SelectedModel?.Name;
            // 実行開始時点の発表通知のスナップショット（結果反映後の消化に使う）
            weightAnnouncementsAtStart = _notifications.SnapshotWeightAnnouncements(raceId);
            // An existing result counts as Success without starting Status. The
            // weight-announcement notification is not consumed in this case.
            if (Results.HasResultForRace(raceId, modelName))
            {
                Log.Information("[全レース追従] 自動予測をスキップ: 既に予測済み (RaceId={RaceId})。この結果が今回の馬体重発表を反映しているかは判断できないため通知は残す", raceId);
                earlyOutcome = PredictionRunOutcome.Success;
                return;
            }
            _session.StatusMessage = $"自動予測中: {target.CourseName}{target.RaceNum}R";
            // This must be set before Start so that the finally block in
            // RunSinglePredictionForFollowUpAsync recognises this race.
            _statusRaceId = raceId;
            Status.Start($"{target.CourseName}{target.RaceNum}R");

            // This is a snapshot of every other race's result, taken before the run. It is merged
            // back in afterwards.
            otherResults = Results.GetAllResults()
                .Where(r => r.RaceId != raceId)
                .ToList();
            // 実行開始時に表示していたレースを優先表示候補として保持する。
            preferredDisplayRaceId = Results.CurrentResult?.RaceId;

            // 実行中にユーザーが結果のある別レースの表示を要求した場合は、それを優先する。
            EventHandler<RaceDisplayRequestedEventArgs> onDisplayRequested = (_, e) =>
            {
                // A display request is honoured only for a race with a successful earlier result,
                // or one that has a result for the run's model.
                if (otherResults.Any(r => r.RaceId == e.Item.RaceId && r.IsSuccess)
                    || Results.HasResultForRace(e.Item.RaceId, modelName))
                {
                    preferredDisplayRaceId = e.Item.RaceId;
                }
            };

            RaceList.RaceDisplayRequested += onDisplayRequested;
            displaySelectionSubscription.RegisterUnsubscribe(() => _dispatcher.Invoke(() =>
                RaceList.RaceDisplayRequested -= onDisplayRequested));
        });
        if (earlyOutcome is not null) return earlyOutcome.Value;

        // ConfigureAwait(true) resumes on the captured context before the checks that follow.
        await _runner.RunPredictionAsync(
            PredictionTrigger.AllRacesFollowUp,
            targetRaces: new[] { target!.RaceData }).ConfigureAwait(true);

        // 実行ゲートが使用中で拒否された
        if (_runner.LastRunFailedDueToGateBusy) return PredictionRunOutcome.GateBusy;
        // 実行中に破棄された場合は結果を反映せず終了する。
        if (_disposed) return PredictionRunOutcome.Failure;

        PredictionRunOutcome outcome = PredictionRunOutcome.Failure;
        _dispatcher.Invoke(() =>
        {
            if (_disposed) return;
            string? currentModelName = ModelSelector.SelectedModel?.Name;
            // The comparison is ordinal. A null name before the run and a null name after it count
            // as a match.
            bool modelStillMatches = string.Equals(
                currentModelName, modelName, StringComparison.Ordinal);
            bool targetStillListed = RaceList.Races.Any(race =>
                string.Equals(race.RaceId, raceId, StringComparison.Ordinal));

            // 実行中にモデルが変わった、または対象レースが一覧から外れた場合は、
            // 結果を破棄して統計・較正状態を更新する。
            if (!modelStillMatches || !targetStillListed)
            {
                Log.Warning(
                    "[全レース追従] 実行中に表示対象が入れ替わったため今回の結果を破棄します (RaceId={RaceId}, モデル一致={IsModelUnchanged}, 対象が一覧に存在={IsTargetStillListed}, 実行時モデル={RunModel}, 現在のモデル={CurrentModel})",
                    raceId, modelStillMatches, targetStillListed, modelName, currentModelName);
                // This clears every stored result, not just this race's.
                Results.Clear();
                RaceList.UpdateStatistics(Results.GetAllResults());
                _post.UpdateCalibrationState();
                return;
            }

            bool newResultSucceeded =
                Results.HasResultForRace(raceId, modelName);
            HashSet<string> listedRaceIds = new(
                RaceList.Races.Select(r => r.RaceId), StringComparer.Ordinal);
            // Earlier results are kept only for races still listed and for the same model. For
            // example, if race A used model M and race B used model N, and M is the run's model,
            // only A's result survives.
            List<PredictionResult> completedResults = otherResults
                .Where(r => listedRaceIds.Contains(r.RaceId)
                    && string.Equals(r.ModelName, modelName, StringComparison.Ordinal))
                .ToList();
            if (newResultSucceeded)
            {
                PredictionResult? successfulNewResult = Results
                    .GetAllResults().FirstOrDefault(r =>
                        string.Equals(r.RaceId, raceId, StringComparison.Ordinal) && r.IsSuccess);
                if (successfulNewResult is not null)
                    completedResults.Add(successfulNewResult);
            }
            // The merged set replaces the stored results. The race that was displayed at the
            // start, or the one the user requested during the run, stays in view.
            Results.UpdateResults(completedResults, preferredDisplayRaceId);
            // 自動実行後もレースのアクセス制限を結果へ反映する
            _post.EnforceRaceAccessOnResults();
            RaceList.UpdateStatistics(Results.GetAllResults());
            _post.UpdateCalibrationState();

            // Only the announcements snapshotted at the start are consumed. Any that arrived
            // during the run remain.
            if (newResultSucceeded)
            {
                // 自動予測が成功した場合だけ、開始時点の発表通知を確認済みにする。
                _notifications.ConsumeWeightAnnouncementNotification(weightAnnouncementsAtStart);
                _session.StatusMessage = $"自動予測完了: {target.CourseName}{target.RaceNum}R";
                Log.Information("[全レース追従] 自動予測が完了しました: RaceId={RaceId}", raceId);
            }
            else
            {
                Log.Warning("[全レース追従] 自動予測が失敗しました: RaceId={RaceId}", raceId);
                if (weightAnnouncementsAtStart.Count > 0)
                    Log.Information("[馬体重通知] 非消化: RaceId={RaceId}, Count={Count}, Reason={Reason}",
                        raceId, weightAnnouncementsAtStart.Count, "通知受信後に開始した自動予測が失敗");
            }
            outcome = newResultSucceeded ? PredictionRunOutcome.Success : PredictionRunOutcome.Failure;
        });
        return outcome;
    }
}
