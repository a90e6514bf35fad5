/*
 * Builds the rows of a race table ordered by start time. Each row carries the race's start time
 * and progress, the recomputed recommended win bets and the actual purchases taken from vote
 * history. Update builds and applies the rows on the caller's thread. UpdateAsync snapshots its
 * inputs and queues them for a single worker loop, which builds the rows on a thread-pool thread
 * and then replaces Rows on the captured context. A newer request replaces an unprocessed one and
 * inherits its waiters, so each returned task completes once a later build has been applied or has
 * failed. Vote history and race status come from injected delegates; if either throws, the error
 * is logged and a fallback value is used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Infrastructure;
using GalreMex.Services.Staking;
using GalreMex.Services.WeeklyPrediction.Models;
using Serilog;

namespace GalreMex.ViewModels.Prediction;

/// <summary>
/// 発走順一覧用 ViewModel。(ViewModels.Prediction.RaceScheduleWindowViewModel)
/// 各レースの発走時刻・状態に加えて、再計算した推奨ベットと実際の投票結果までを
/// 1 つの表で確認できる行モデル (<see cref="RaceScheduleRow"/>) を組み立てる。
/// </summary>
public partial class RaceScheduleWindowViewModel : ObservableObject
{
    /// <summary>
    /// Invoked once per row build, which on the UpdateAsync path runs on a thread-pool thread.
    /// </summary>
    private readonly Func<VoteHistorySnapshot> _getVoteHistorySnapshot;
    /// <summary>
    /// Looks up the latest status for a RaceId; a null return means the snapshot's own start time
    /// and cancellation flag are shown.
    /// </summary>
    private readonly Func<string, RaceScheduleStatus?> _getRaceScheduleStatus;
    /// <summary>
    /// The newest request not yet taken by the worker; read and written only under
    /// _pendingUpdateLock, together with _isUpdateWorkerRunning.
    /// </summary>
    private PendingUpdateRequest? _pendingRequest;
    /// <summary>
    /// True while a RunPendingUpdatesAsync loop is active. It is set in UpdateAsync and cleared by
    /// the worker under the same lock, and only when nothing is pending, so a queued request is
    /// always picked up.
    /// </summary>
    private bool _isUpdateWorkerRunning;
    private readonly object _pendingUpdateLock = new();

    /// <summary>
    /// 一覧に表示している対象日の表示文字列。
    /// -: 未選択。
    /// </summary>
    [ObservableProperty]
    private string _selectedDateDisplay = "-";

    /// <summary>
    /// リストの Item ソース。
    /// 発走時刻順 → 会場 → レース番号順に並べ、各レースの 2 行目以降を継続行として印を付けた行シーケンス。
    /// </summary>
    public ObservableCollection<RaceScheduleRow> Rows { get; } = new();

    /// <summary>
    /// 投票履歴とレース最新状態の取得関数を受け取る。
    /// </summary>
    public RaceScheduleWindowViewModel(
        Func<VoteHistorySnapshot> getVoteHistorySnapshot,
        Func<string, RaceScheduleStatus?>? getRaceScheduleStatus = null)
    {
        _getVoteHistorySnapshot = getVoteHistorySnapshot
            ?? throw new ArgumentNullException(nameof(getVoteHistorySnapshot));
        // Without a status delegate, every lookup yields null and the table shows only the race
        // snapshots' values.
        _getRaceScheduleStatus = getRaceScheduleStatus ?? (_ => null);
    }

    /// <summary>
    /// リストの行ソースを現在の予測結果から同期する (UI スレッド同期更新)。
    /// 行は発走時刻順・会場順・レース番号順に並べ替えて表示する。
    /// </summary>
    public void Update(
        IReadOnlyList<Components.RaceListItem> races,
        IReadOnlyList<PredictionResult> results,
        bool isStakingLocked,
        decimal bankroll,
        int fractionPercent,
        StakingThresholds thresholds,
        int? selectedDate = null)
    {
        // The same snapshot and clone steps as UpdateAsync are used, so both paths build rows from
        // identical inputs.
        var raceSnapshots = ToRaceSnapshots(races);
        var resultSnapshots = CloneResults(results);
        var rows = BuildAllRows(raceSnapshots, resultSnapshots, isStakingLocked, bankroll, fractionPercent, thresholds);
        SelectedDateDisplay = FormatSelectedDate(selectedDate);

        // Rows has no setter, so its contents are replaced in place: one Clear, then one Add per
        // row.
        Rows.Clear();
        foreach (var row in rows)
        {
            Rows.Add(row);
        }
    }

    /// <summary>
    /// 行の構築をバックグラウンドで行う更新要求を積む。
    /// 連続した要求は保留中の最新要求だけを処理し、返すタスクはその反映後に完了する。
    /// このメソッドが返った時点では一覧の更新完了は保証しない。
    /// </summary>
    public Task UpdateAsync(
        IReadOnlyList<Components.RaceListItem> races,
        IReadOnlyList<PredictionResult> results,
        bool isStakingLocked,
        decimal bankroll,
        int fractionPercent,
        StakingThresholds thresholds,
        int? selectedDate = null)
    {
        // Inputs are converted to snapshots and the results are cloned at call time, because the
        // build happens later on another thread.
        var request = new PendingUpdateRequest(
            ToRaceSnapshots(races),
            CloneResults(results),
            isStakingLocked,
            bankroll,
            fractionPercent,
            thresholds,
            FormatSelectedDate(selectedDate));

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        // worker's finally loop when TrySetResult is called.
        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        request.Waiters.Add(waiter);
        bool startWorker;
        lock (_pendingUpdateLock)
        {
            if (_pendingRequest != null)
            {
                // A superseded request's data is dropped, but its waiters move to the new request.
                // Example: calls A, B and C made while the worker is busy leave C pending with the
                // waiters of C, B and A, and all three complete after C is applied.
                request.Waiters.AddRange(_pendingRequest.Waiters);
            }
            _pendingRequest = request;
            // Only the call that finds no worker running starts one; later calls just replace the
            // pending request.
            startWorker = !_isUpdateWorkerRunning;
            if (startWorker)
            {
                _isUpdateWorkerRunning = true;
            }
        }

        if (startWorker)
        {
            // Started on the caller's thread, so the worker's awaits resume on the caller's
            // synchronization context. Exceptions from a build are caught inside the loop.
            _ = RunPendingUpdatesAsync();
        }

        return waiter.Task;
    }

    private async Task RunPendingUpdatesAsync()
    {
        // Drains requests one at a time and stops only when the pending slot is empty.
        while (true)
        {
            PendingUpdateRequest request;
            lock (_pendingUpdateLock)
            {
                // The flag is cleared in the same lock as the empty check. A concurrent
                // UpdateAsync therefore either queues before this check and is processed, or sees
                // the flag cleared and starts a new worker.
                if (_pendingRequest == null)
                {
                    _isUpdateWorkerRunning = false;
                    return;
                }
                request = _pendingRequest;
                _pendingRequest = null;
            }

            try
            {
                // Row building, including the delegate calls, runs off the UI thread.
                // ConfigureAwait(true) returns to the captured context before SelectedDateDisplay
                // and Rows are touched.
                var rows = await Task.Run(() => BuildAllRows(
                    request.RaceSnapshots,
                    request.Results,
                    request.IsStakingLocked,
                    request.Bankroll,
                    request.FractionPercent,
                    request.Thresholds)).ConfigureAwait(true);
                SelectedDateDisplay = request.SelectedDateDisplay;

                Rows.Clear();
                foreach (var row in rows)
                {
                    Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // On failure the previous rows and date display stay as they were, and the waiters
                // still complete in finally.
                Log.Error(ex, "発走順一覧の再構築 (バックグラウンド) に失敗しました");
            }
            finally
            {
                foreach (var waiter in request.Waiters)
                {
                    waiter.TrySetResult();
                }
            }
        }
    }

    private static List<RaceScheduleRaceSnapshot> ToRaceSnapshots(IReadOnlyList<Components.RaceListItem> races)
    {
        // A null list is treated as empty.
        return (races ?? Array.Empty<Components.RaceListItem>())
            .Select(r => new RaceScheduleRaceSnapshot(r))
            .ToList();
    }

    private static List<PredictionResult> CloneResults(IReadOnlyList<PredictionResult> results)
    {
        if (results == null)
        {
            // Null results give an empty list, so BuildRows sees every race as unpredicted.
            return new List<PredictionResult>();
        }

        var snapshots = new List<PredictionResult>(results.Count);
        foreach (var result in results)
        {
            snapshots.Add(ClonePredictionResult(result));
        }

        return snapshots;
    }

    private static PredictionResult ClonePredictionResult(PredictionResult source)
    {
        // Field-by-field copy with a fresh Horses list; a null Horses becomes an empty list, so
        // later code can enumerate it without a null check.
        return new PredictionResult
        {
            RaceId = source.RaceId,
            RaceDate = source.RaceDate,
            JyoCd = source.JyoCd,
            CourseName = source.CourseName,
            RaceNum = source.RaceNum,
            RaceName = source.RaceName,
            RaceConditionName = source.RaceConditionName,
            Distance = source.Distance,
            TrackType = source.TrackType,
            StartTime = source.StartTime,
            Horses = source.Horses != null
                ? source.Horses.Select(CloneHorsePrediction).ToList()
                : new List<HorsePrediction>(),
            IsSuccess = source.IsSuccess,
            ErrorMessage = source.ErrorMessage,
            FailureSummary = source.FailureSummary,
            ModelName = source.ModelName,
            PredictedAt = source.PredictedAt,
            HorseWeightInputFingerprint = source.HorseWeightInputFingerprint,
            ChangedWeather = source.ChangedWeather,
            ChangedTrackCondition = source.ChangedTrackCondition,
            ChangedDistance = source.ChangedDistance,
            ChangedTrackType = source.ChangedTrackType,
            HasRaceChanges = source.HasRaceChanges,
            TaskType = source.TaskType,
            TargetType = source.TargetType,
            ScoreDirection = source.ScoreDirection,
        };
    }

    private static HorsePrediction CloneHorsePrediction(HorsePrediction source)
    {
        // Per-horse copy so the background build never shares HorsePrediction instances with the
        // caller's list.
        return new HorsePrediction
        {
            Umaban = source.Umaban,
            Wakuban = source.Wakuban,
            HorseName = source.HorseName,
            JockeyName = source.JockeyName,
            Score = source.Score,
            RawProbability = source.RawProbability,
            NormalizedProbability = source.NormalizedProbability,
            PredictedRank = source.PredictedRank,
            Odds = source.Odds,
            OddsStatus = source.OddsStatus,
            HasJockeyChange = source.HasJockeyChange,
            ChangedJockeyName = source.ChangedJockeyName,
            OriginalJockeyName = source.OriginalJockeyName,
            IsScratched = source.IsScratched,
        };
    }

    private IReadOnlyList<RaceScheduleRow> BuildAllRows(
        IReadOnlyList<RaceScheduleRaceSnapshot> raceSnapshots,
        IReadOnlyList<PredictionResult> resultList,
        bool isStakingLocked,
        decimal bankroll,
        int fractionPercent,
        StakingThresholds thresholds)
    {
        // Vote history is fetched once per build and shared by every race.
        var voteHistory = TryGetVoteHistorySnapshot();
        // Each status is fetched once, before sorting. A non-positive effective time sorts last as
        // int.MaxValue. Example: times 1025, 0 and 955 order as 955, 1025, then the 0 race. Ties
        // break by ordinal venue code, then race number.
        var orderedRaceSnapshots = raceSnapshots
            .Select(race => (Race: race, Status: TryGetScheduleStatus(race.RaceId)))
            .ToList()
            .OrderBy(x => EffectiveHassoTime(x.Race, x.Status) <= 0 ? int.MaxValue : EffectiveHassoTime(x.Race, x.Status))
            .ThenBy(x => x.Race.JyoCd, StringComparer.Ordinal)
            .ThenBy(x => x.Race.RaceNum)
            .ToList();
        var rows = new List<RaceScheduleRow>();
        foreach (var (race, status) in orderedRaceSnapshots)
        {
            var raceRows = BuildRows(
                race,
                status,
                resultList.FirstOrDefault(r => r.RaceId == race.RaceId),
                voteHistory,
                isStakingLocked,
                bankroll,
                fractionPercent,
                thresholds);
            // Every row after a race's first is marked as a continuation; the first row stays as
            // the race's lead row.
            for (int i = 1; i < raceRows.Count; i++)
            {
                raceRows[i].MarkAsRaceContinuation();
            }

            rows.AddRange(raceRows);
        }

        return rows;
    }

    private VoteHistorySnapshot TryGetVoteHistorySnapshot()
    {
        try
        {
            // A null snapshot and a thrown exception get the same fallback: no entries, built with
            // true, which the warning describes as treating every race as already attempted.
            return _getVoteHistorySnapshot.Invoke()
                ?? new VoteHistorySnapshot(Array.Empty<Nordatra.Ipat.VoteHistoryEntry>(), true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "投票履歴の取得に失敗したため、安全側 (全レース投票試行済み扱い) に倒します。");
            return new VoteHistorySnapshot(Array.Empty<Nordatra.Ipat.VoteHistoryEntry>(), true);
        }
    }

    private RaceScheduleStatus? TryGetScheduleStatus(string raceId)
    {
        // An empty RaceId skips the delegate entirely.
        if (string.IsNullOrEmpty(raceId))
        {
            return null;
        }

        try
        {
            // If this throws, null is returned and the RA snapshot's values stay on display.
            return _getRaceScheduleStatus(raceId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "レース最新状態の取得に失敗したため RA スナップショットの表示を維持します (RaceId={RaceId})", raceId);
            return null;
        }
    }

    private static int EffectiveHassoTime(RaceScheduleRaceSnapshot race, RaceScheduleStatus? status)
        => status?.LatestHassoTime ?? race.HassoTime;

    private static bool IsStartTimeChanged(RaceScheduleRaceSnapshot race, RaceScheduleStatus? status)
        => status?.LatestHassoTime is int latest && latest != race.HassoTime;

    private static string BuildStartTimeDisplay(RaceScheduleRaceSnapshot race, RaceScheduleStatus? status)
        => status?.LatestHassoTime is int latest ? FormatHassoTime(latest) : race.StartTime;

    private static string FormatHassoTime(int hassoTime)
        => hassoTime <= 0 ? string.Empty : $"{hassoTime / 100:D2}:{hassoTime % 100:D2}";

    /// <summary>
    /// Null, non-positive and unparseable values all give "-". D8 pads with leading zeros, so a
    /// seven-digit value is parsed as if it began with zero.
    /// </summary>
    internal static string FormatSelectedDate(int? yyyyMmdd)
    {
        if (!yyyyMmdd.HasValue || yyyyMmdd.Value <= 0)
        {
            return "-";
        }

        var value = yyyyMmdd.Value.ToString("D8", CultureInfo.InvariantCulture);
        return DateTime.TryParseExact(
            value,
            "yyyyMMdd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var raceDate)
            ? JapaneseDateFormatter.Format(raceDate)
            : "-";
    }

    private static bool EffectiveIsCancelled(RaceScheduleRaceSnapshot race, RaceScheduleStatus? status)
    {
        // 予測完了後に RA を再取得した場合は、古い中止フラグではなく最新の DataKubun を正本にする。
        if (status?.DataKubun != null && JvLinkWrapper.Contracts.Utils.JvCodeConverter.IsRaceInvalid(status.DataKubun))
        {
            // The status can only turn cancellation on; when IsRaceInvalid is false, the
            // snapshot's flag decides.
            return true;
        }

        return race.IsCancelled;
    }

    internal static string DetermineProgressDisplay(RaceScheduleStatus? status)
    {
        // A null status or DataKubun leaves the progress column blank.
        if (status?.DataKubun == null)
        {
            return string.Empty;
        }

        // Codes "1" and "2" show the horse-weight label only when HasHorseWeight is set; unlisted
        // codes show nothing.
        return status.DataKubun switch
        {
            "7" => "確定",
            "5" or "6" => "全着順",
            "4" => "5着まで",
            "3" => "3着まで",
            "1" or "2" => status.HasHorseWeight ? "馬体重" : string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// 1 レース分の表示行を組み立てる。
    ///  - 予測未実行 / 中止 / 推奨ベットなし: 状態だけを持つ「推奨ベットなしの行」1 行。
    ///  - それ以外: 推奨ベットごとに 1 行。
    ///  実購入は同じ馬番の行へ反映し、反映先がない場合は先頭行へ 1 度だけ、以降は行を追加する。
    /// </summary>
    private IReadOnlyList<RaceScheduleRow> BuildRows(
        RaceScheduleRaceSnapshot race,
        RaceScheduleStatus? status,
        PredictionResult? result,
        VoteHistorySnapshot voteHistory,
        bool isStakingLocked,
        decimal bankroll,
        int fractionPercent,
        StakingThresholds thresholds)
    {
        // A failed history load marks every race as attempted, which DetermineStatus shows as 試行済み
        // rather than 予測済み.
        var hasVoteAttempt = voteHistory.LoadFailed
            || (!string.IsNullOrEmpty(race.RaceId)
                && voteHistory.Entries.Any(e => e.RaceId == race.RaceId));
        // Actual purchases are skipped entirely when history failed to load.
        var actualVotes = voteHistory.LoadFailed
            ? (IReadOnlyList<ActualVoteInfo>)Array.Empty<ActualVoteInfo>()
            : ActualVoteExtractor.Extract(voteHistory.Entries, race.RaceId);
        // Only a non-pending entry with Success status counts as a completed vote.
        var hasSuccessfulVote = !voteHistory.LoadFailed
            && !string.IsNullOrEmpty(race.RaceId)
            && voteHistory.Entries.Any(e => e.RaceId == race.RaceId
                && !e.IsPending
                && e.Status == Nordatra.Ipat.VoteResultStatus.Success);
        var isCancelled = EffectiveIsCancelled(race, status);
        var statusDisplay = DetermineStatus(isCancelled, result, hasVoteAttempt, hasSuccessfulVote);
        var startTimeDisplay = BuildStartTimeDisplay(race, status);
        var isStartTimeChanged = IsStartTimeChanged(race, status);
        var progressDisplay = DetermineProgressDisplay(status);
        var rows = new List<RaceScheduleRow>();
        RaceScheduleRow? firstPredictionRow = null;

        // 中止・未予測レースは推奨ベットなしの行のみ。
        if (isCancelled || result == null || !result.IsSuccess)
        {
            // Keeps a reference to this row so that at most one actual vote can later be written
            // into it.
            firstPredictionRow = RaceScheduleRow.WithoutBet(race, statusDisplay, startTimeDisplay, isStartTimeChanged, isCancelled, progressDisplay);
            rows.Add(firstPredictionRow);
        }
        else
        {
            // 出走取消馬 (IsScratched) は末尾へ回し、それ以外を予測順位順に並べる。
            var horses = result.Horses
                .OrderBy(h => h.IsScratched != false ? 1 : 0)
                .ThenBy(h => h.PredictedRank)
                .ToList();
            // Stakes are looked up by horse instance; a horse without an entry gets a null stake
            // in its candidate.
            var stakes = RecommendedStakeCalculator.Calculate(horses, isStakingLocked, bankroll, fractionPercent, thresholds);
            var candidates = horses.Select(h => new TanshoStakeCandidate(
                h.Umaban,
                h.HorseName,
                h.Odds,
                stakes.TryGetValue(h, out var stake) ? stake : null)).ToList();
            // RaceDate is rendered as eight zero-padded digits for the plan builder.
            var raceDate = result.RaceDate.ToString("D8", CultureInfo.InvariantCulture);
            var planItems = TanshoVotePlanBuilder.Build(result.RaceId, raceDate, result.JyoCd, result.RaceNum, candidates);

            if (planItems.Count == 0)
            {
                // A successful prediction with no plan items gets the same single no-bet row as an
                // unpredicted race.
                firstPredictionRow = RaceScheduleRow.WithoutBet(race, statusDisplay, startTimeDisplay, isStartTimeChanged, isCancelled, progressDisplay);
                rows.Add(firstPredictionRow);
            }
            else
            {
                // These rows never become firstPredictionRow, so unmatched votes here become
                // fallback rows marked 実購入.
                rows.AddRange(planItems.Select(planItem => RaceScheduleRow.WithBet(
                    race,
                    statusDisplay,
                    startTimeDisplay,
                    isStartTimeChanged,
                    isCancelled,
                    progressDisplay,
                    planItem)));
            }
        }

        // 実購入額を馬番ごとに合計する。
        var actualByUmaban = actualVotes
            .GroupBy(v => v.HorseNum)
            .Select(g => (HorseNum: g.Key, Amount: g.Sum(v => v.Amount)))
            .ToList();

        // Earlier grouping gives one entry per horse number, so each horse's purchases are applied
        // once.
        if (actualByUmaban.Count > 0)
        {
            // The first horse's name is used for each horse number; names stay blank when there is
            // no result.
            var horseNameByUmaban = result?.Horses?.GroupBy(h => h.Umaban).ToDictionary(
                    g => g.Key,
                    g => g.First().HorseName);
            // Winners count only when scratch information is available; otherwise results stay
            // blank unless the horse or race is refunded.
            var winnerUmabans = status?.IsScratchInfoAvailable == true
                ? status.WinnerUmabans
                : Array.Empty<int>();
            var refundUmabans = status?.RefundUmabans ?? Array.Empty<int>();

            var raceLevelVoteApplied = false; // 推奨ベットなしの行への反映は 1 回だけ
            foreach (var vote in actualByUmaban)
            {
                // Decided before choosing the target row, so every placement shows the same result
                // text.
                var voteResult = DetermineActualVoteResult(
                    vote.HorseNum,
                    winnerUmabans,
                    refundUmabans,
                    isCancelled);
                // 同じ馬番の行があればそこへ反映する。
                var existingRow = rows.FirstOrDefault(r => r.HorseNum == vote.HorseNum);
                var horseName = horseNameByUmaban != null && horseNameByUmaban.TryGetValue(vote.HorseNum, out var name)
                    ? name
                    : string.Empty;
                // Placement order: a row with the same horse number, then the no-bet row once,
                // then a new fallback row. Example: a no-bet race with votes on horses 3 and 7
                // puts 3 into the no-bet row and adds a fallback row for 7.
                if (existingRow != null)
                {
                    existingRow.ApplyActualVote(vote.Amount, voteResult);
                }
                else if (firstPredictionRow != null && !raceLevelVoteApplied)
                {
                    firstPredictionRow.ApplyActualVoteAsRaceRow(vote.HorseNum, horseName, vote.Amount, voteResult);
                    raceLevelVoteApplied = true;
                }
                else
                {
                    // When a no-bet row exists, the note is empty.
                    var note = firstPredictionRow == null ? "実購入" : string.Empty;
                    rows.Add(RaceScheduleRow.ForActualVoteFallback(race, startTimeDisplay, isStartTimeChanged, isCancelled, progressDisplay, vote.HorseNum, horseName, vote.Amount, voteResult, note));
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// 実購入行の「予測と的中」を 1 次情報源に基づいて確定する。
    /// </summary>
    internal static string DetermineActualVoteResult(
        int horseNum,
        IReadOnlyList<int> winnerUmabans,
        IReadOnlyList<int> refundUmabans,
        bool isRaceCancelled)
    {
        // Checks run in order: a cancelled race and a refunded horse both give 返還 regardless of
        // winners. An empty winner list gives blank. Otherwise the result is 的中 or 不的中. Example:
        // winners {5}, horse 5 → 的中, horse 2 → 不的中.
        if (isRaceCancelled)
        {
            return "返還";
        }

        if (refundUmabans.Contains(horseNum))
        {
            return "返還";
        }

        if (winnerUmabans.Count == 0)
        {
            return string.Empty; // 1 次情報源未到達
        }

        return winnerUmabans.Contains(horseNum) ? "的中" : "不的中";
    }

    private static string DetermineStatus(bool isCancelled, PredictionResult? result, bool hasVoteAttempt, bool hasSuccessfulVote)
    {
        // Precedence: cancelled, unpredicted, successfully voted, not attempted; anything left is
        // attempted without a successful vote.
        if (isCancelled)
        {
            return "中止";
        }

        if (result == null || !result.IsSuccess)
        {
            return "予測未実行";
        }

        if (hasSuccessfulVote)
        {
            return "投票済み";
        }

        if (!hasVoteAttempt)
        {
            return "予測済み";
        }

        return "試行済み";
    }

    /// <summary>
    /// All fields are fixed at construction except Waiters. Waiters is appended only before the
    /// request is published or while holding the lock, and the worker reads it only after taking
    /// the request out of the pending slot.
    /// </summary>
    private sealed class PendingUpdateRequest
    {
        public IReadOnlyList<RaceScheduleRaceSnapshot> RaceSnapshots { get; }
        public IReadOnlyList<PredictionResult> Results { get; }
        public bool IsStakingLocked { get; }
        public decimal Bankroll { get; }
        public int FractionPercent { get; }
        public StakingThresholds Thresholds { get; }
        public string SelectedDateDisplay { get; }
        public List<TaskCompletionSource> Waiters { get; } = new();

        public PendingUpdateRequest(
            IReadOnlyList<RaceScheduleRaceSnapshot> raceSnapshots,
            IReadOnlyList<PredictionResult> results,
            bool isStakingLocked,
            decimal bankroll,
            int fractionPercent,
            StakingThresholds thresholds,
            string selectedDateDisplay)
        {
            RaceSnapshots = raceSnapshots;
            Results = results;
            IsStakingLocked = isStakingLocked;
            Bankroll = bankroll;
            FractionPercent = fractionPercent;
            Thresholds = thresholds;
            SelectedDateDisplay = selectedDateDisplay;
        }
    }
}
