/*
 * Filters today's races down to those ready for prediction, queues their IDs without duplicates
 * and runs a caller-supplied prediction delegate on them one at a time. ProcessAsync drains the
 * queue until the caller's check fails, the gate reports busy or the queue empties.
 * DiscardPendingKeepingInFlight clears waiting work and bumps a generation counter. ProcessAsync
 * rechecks that counter after each await, so a run started before a discard cannot requeue itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JvLinkWrapper.Core.Utils;
using Serilog;

namespace GalreMex.ViewModels.Prediction.Components
{
    /// <summary>
    /// 当日の対象レースをキューに積み、1 件ずつ順に自動予測するコーディネーター。
    /// 予測そのものは呼び出し側から渡されるデリゲートに任せ、ここでは順序制御と再試行のみを行う。
    /// </summary>
    public sealed class AutoPredictionCoordinator
    {
        /// <summary>
        /// Queue order is the run order. _queuedRaceIds mirrors its contents for duplicate checks,
        /// so both must be changed together.
        /// </summary>
        private readonly Queue<string> _pendingRaceIds = new();
        private readonly HashSet<string> _queuedRaceIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Races that already got their one retry. It is cleared only by a discard, so a race
        /// retries at most once between discards.
        /// </summary>
        private readonly HashSet<string> _retriedOnce = new(StringComparer.Ordinal);
        // レースごとのゲートビジー連続回数と、警告済みのレース。
        private readonly Dictionary<string, int> _gateBusyStreaks = new(StringComparer.Ordinal);
        private readonly HashSet<string> _gateBusyWarned = new(StringComparer.Ordinal);
        /// <summary>
        /// Example: a race whose gate is busy on ten consecutive ProcessAsync runs is warned about
        /// on the tenth run, once. Any non-busy outcome resets its count.
        /// </summary>
        internal const int GateBusyWarnThreshold = 10;

        private int _discardGeneration;
        private int _inFlightGeneration;

        public bool IsRunning { get; private set; }

        public int PendingCount => _pendingRaceIds.Count;

        public string? CurrentRaceId { get; private set; }

        /// <summary>
        /// 当日のレースのうち、中止・ロック・除外・出走表待ちでなく、馬体重が取得済みで、
        /// 結果も投票試行もないレースの ID を返す。
        /// </summary>
        public static IReadOnlyList<string> SelectEligibleRaceIds(
            IEnumerable<RaceListItem> races,
            DateTime today,
            Func<string, bool> hasResult,
            Func<string, bool> hasVoteAttempt)
        {
            if (races == null) throw new ArgumentNullException(nameof(races));
            if (hasResult == null) throw new ArgumentNullException(nameof(hasResult));
            if (hasVoteAttempt == null) throw new ArgumentNullException(nameof(hasVoteAttempt));

            var todayInt = RaceIdHelper.ToDateInt(today);

            return races
                .Where(r => r.RaceData.RaceDate == todayInt)
                .Where(r => !r.IsCancelled)
                .Where(r => !r.IsLockedByPlan)
                .Where(r => !r.IsExcludedByFilter)
                .Where(r => !r.IsEntryListPending)
                .Where(r => r.IsHorseWeightAvailable)
                .Where(r => !hasResult(r.RaceId))
                .Where(r => !hasVoteAttempt(r.RaceId))
                .Select(r => r.RaceId)
                .ToList();
        }

        /// <summary>
        /// まだキューにないレース ID を末尾に追加する。空文字列・null と、予測実行中のレースは追加しない。
        /// </summary>
        public void EnqueueIfNew(IEnumerable<string> raceIds)
        {
            if (raceIds == null) throw new ArgumentNullException(nameof(raceIds));

            foreach (var id in raceIds)
            {
                if (string.IsNullOrEmpty(id)) continue;

                // 現在の世代で予測実行中のレースは再度積まない。
                if (IsRunning && _inFlightGeneration == _discardGeneration
                    && string.Equals(CurrentRaceId, id, StringComparison.Ordinal))
                {
                    continue;
                }

                if (_queuedRaceIds.Add(id))
                {
                    _pendingRaceIds.Enqueue(id);
                }
            }
        }

        /// <summary>
        /// 待機中のキューと再試行・ビジー状態の記録を破棄する。実行中の予測はそのまま完了させ、
        /// 世代を進めてその結果による再投入を抑止する。
        /// </summary>
        public void DiscardPendingKeepingInFlight()
        {
            _pendingRaceIds.Clear();
            _queuedRaceIds.Clear();
            _retriedOnce.Clear();
            _gateBusyStreaks.Clear();
            _gateBusyWarned.Clear();
            // Makes the in-flight run's saved generation stale, which blocks both its busy requeue
            // and its retry in ProcessAsync.
            _discardGeneration++;
        }

        /// <summary>
        /// キューの先頭から順に予測を実行する。<paramref name="canProceedNow"/> が false を返したら中断する。
        /// ゲートがビジーならレースを積み直して中断し、失敗時は 1 回だけ再試行する。
        /// </summary>
        public async Task ProcessAsync(Func<bool> canProceedNow, Func<string, Task<PredictionRunOutcome>> predictRaceAsync)
        {
            if (canProceedNow == null) throw new ArgumentNullException(nameof(canProceedNow));
            if (predictRaceAsync == null) throw new ArgumentNullException(nameof(predictRaceAsync));

            // A second call while a run is active returns at once. The running loop still picks up
            // anything enqueued before it finishes.
            if (IsRunning) return;

            IsRunning = true;
            try
            {
                while (_pendingRaceIds.Count > 0)
                {
                    // Checked before each dequeue, so stopping here leaves the race queued.
                    if (!canProceedNow()) break;

                    var raceId = _pendingRaceIds.Dequeue();
                    // Removing the ID from the set at dequeue lets the race be re-added below, or
                    // by EnqueueIfNew after a discard.
                    _queuedRaceIds.Remove(raceId);
                    CurrentRaceId = raceId;
                    _inFlightGeneration = _discardGeneration;
                    var generationBeforePredict = _inFlightGeneration;

                    PredictionRunOutcome outcome;
                    try
                    {
                        outcome = await predictRaceAsync(raceId).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation counts as a plain failure, so it is eligible for the single
                        // retry.
                        outcome = PredictionRunOutcome.Failure;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "[自動予測] 予測デリゲートで予期しない例外が発生しました (RaceId={RaceId})", raceId);
                        outcome = PredictionRunOutcome.Failure;
                    }

                    if (outcome == PredictionRunOutcome.GateBusy)
                    {
                        // 破棄済みの世代なら積み直さない。
                        if (_discardGeneration != generationBeforePredict) break;
                        // The race is requeued at the tail and the loop stops. It waits for the
                        // next ProcessAsync call rather than being tried again in this one.
                        if (_queuedRaceIds.Add(raceId)) _pendingRaceIds.Enqueue(raceId);

                        // ビジーが閾値回数続いたら一度だけ警告して終了する。
                        var streak = _gateBusyStreaks.TryGetValue(raceId, out var prev) ? prev + 1 : 1;
                        _gateBusyStreaks[raceId] = streak;
                        if (streak >= GateBusyWarnThreshold && _gateBusyWarned.Add(raceId))
                        {
                            Log.Warning(
                                "[自動予測] レース {RaceId} の予測実行ゲート取得が {Streak} 回連続でビジー状態です。ゲートが恒久的に解放されない異常が疑われます。",
                                raceId, streak);
                            // Return and break both exit through finally. The race stays queued
                            // even after the warning.
                            return;
                        }

                        break;
                    }

                    // Any outcome other than GateBusy ends the streak, so a later busy run counts
                    // from 1 and may warn again.
                    _gateBusyStreaks.Remove(raceId);
                    _gateBusyWarned.Remove(raceId);

                    // 完了しなかったレースは 1 回だけ再試行する。
                    if (outcome != PredictionRunOutcome.Success
                        && _discardGeneration == generationBeforePredict
                        && _retriedOnce.Add(raceId)
                        && _queuedRaceIds.Add(raceId))
                    {
                        _pendingRaceIds.Enqueue(raceId);
                    }
                }
            }
            finally
            {
                // Also cleared when canProceedNow throws, so the next ProcessAsync call can start.
                IsRunning = false;
                CurrentRaceId = null;
            }
        }
    }
}
