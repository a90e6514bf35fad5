/*
 * Keeps vote-attempt records in one JSON file and runs every load and every read-modify-write of
 * it under one static lock. An attempt is saved as pending before the vote is placed, through one
 * of the Begin methods. It is later either finished with its result or, when the result says the
 * vote never ran, removed. Each load goes through the reader, which applies a validity predicate,
 * and then through the never-executed journal's Recover, which is given SaveUnlocked and so may
 * rewrite the file. Query methods re-read the file on every call instead of caching it.
 */
using Serilog;

namespace Nordatra.Ipat;

/// <summary>
/// 購入履歴を JSON ファイルで管理する。
/// 保存先: %LOCALAPPDATA%\GalreMex\vote-history.json
/// </summary>
public class VoteHistoryStore
{
    /// <summary>
    /// Used for the history file, for the journal and for the temporary file, which is this path
    /// plus ".tmp".
    /// </summary>
    private readonly string _filePath;
    private readonly HistoryFileReader<VoteHistoryEntry> _reader;
    /// <summary>
    /// Recover runs on every load, and Record and Delete bracket the save when pending records are
    /// discarded.
    /// </summary>
    private readonly NeverExecutedAttemptJournal _neverExecuted;
    /// <summary>
    /// Static, so every instance in the process shares this lock whatever file it points at.
    /// Monitor locks are reentrant, so nested LoadAll-style calls under it do not deadlock.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>
    /// デフォルトのファイルパス (%LOCALAPPDATA%\GalreMex\vote-history.json)。
    /// </summary>
    public static string DefaultFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalreMex", "vote-history.json");

    internal string StorageFilePath => _filePath;

    public VoteHistoryStore(string? filePath = null)
    {
        // A null, empty or whitespace path falls back to the default location.
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath;
        _neverExecuted = new NeverExecutedAttemptJournal(_filePath);
        // The predicate returns false for a blank RaceId, an undefined Status, a negative total,
        // null summaries, or any summary that HistoryTicketSummary.TryParse rejects.
        _reader = new HistoryFileReader<VoteHistoryEntry>(
            _filePath,
            "Vote",
            entry => !string.IsNullOrWhiteSpace(entry.RaceId) &&
                     Enum.IsDefined(entry.Status) &&
                     entry.TotalAmount >= 0 &&
                     entry.TicketSummaries != null &&
                     entry.TicketSummaries.All(summary => HistoryTicketSummary.TryParse(summary, out _)));
    }

    /// <summary>
    /// 履歴を全件読み込む。
    /// </summary>
    public virtual IReadOnlyList<VoteHistoryEntry> LoadAll()
    {
        lock (FileLock)
        {
            return LoadAllUnlocked();
        }
    }

    /// <summary>
    /// Needs FileLock to be held, because Recover may call SaveUnlocked and write the file. That is
    /// why every caller reaches it from inside a lock block.
    /// </summary>
    private List<VoteHistoryEntry> LoadAllUnlocked()
    {
        return _neverExecuted.Recover(_reader.Load(), SaveUnlocked);
    }

    public bool HasAcknowledgedHistoryLoss
    {
        // Read under the lock so it does not interleave with a load or save that is in progress.
        get { lock (FileLock) { return _reader.HasAcknowledgedHistoryLoss; } }
    }

    public virtual bool AcknowledgeHistoryLoss()
    {
        lock (FileLock)
        {
            return _reader.AcknowledgeHistoryLoss();
        }
    }

    /// <summary>
    /// 1件追記する。
    /// </summary>
    public virtual void Append(VoteHistoryEntry entry)
    {
        // The null check runs before the lock is taken, so a bad argument never touches the file.
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        lock (FileLock)
        {
            // The list is reloaded inside the lock so that records added by other instances since
            // the last read are kept. The whole file is rewritten on each append.
            var entries = LoadAllUnlocked();
            entries.Add(entry);
            SaveUnlocked(entries);
        }
    }

    /// <summary>
    /// 投票実行の開始を履歴へ先行記録する。
    /// 処理開始の記録に失敗した場合は例外となり、投票処理へ進まない。
    /// </summary>
    public virtual string BeginAttempt(
        string raceId,
        IReadOnlyList<VoteTicket> tickets,
        DateTime startedAtUtc,
        string? modelName = null)
    {
        if (string.IsNullOrWhiteSpace(raceId))
            throw new ArgumentException("raceId を指定してください。", nameof(raceId));
        if (tickets is null)
            throw new ArgumentNullException(nameof(tickets));

        // The record starts as pending with Status Unknown. If the process stops before
        // CompleteAttempt, this record and its message are what remain. With an empty ticket list,
        // KaisaiDate is empty and the total is 0.
        var entry = new VoteHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            IsPending = true,
            RaceId = raceId,
            KaisaiDate = tickets.FirstOrDefault()?.KaisaiDate ?? string.Empty,
            TicketSummaries = VoteHistoryEntry.BuildTicketSummaries(tickets),
            TotalAmount = tickets.Sum(t => t.Amount),
            Status = VoteResultStatus.Unknown,
            Message = "投票実行中 (結果未確定)。この表示のまま残っている場合は IPATサイトで直接ご確認ください。",
            VotedAtUtc = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc),
            ModelName = modelName,
        };
        // If the save throws, the exception reaches the caller before any log entry is written and
        // before an Id is returned.
        Append(entry);
        IpatHistoryLog.Started(entry, tickets);
        return entry.Id;
    }

    public virtual IReadOnlyList<string> BeginBatchAttempt(
        IReadOnlyList<VoteHistoryBatchItem> items,
        DateTime startedAtUtc,
        string? modelName = null)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (items.Count == 0) throw new ArgumentException("一括投票の対象を1件以上指定してください。", nameof(items));
        // Grouping is ordinal, so race Ids that differ only in case are not duplicates. For
        // example, items for A, B, A give the list [A] and the call throws.
        var duplicateRaceIds = items
            .GroupBy(item => item.RaceId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToList();
        if (duplicateRaceIds.Count > 0)
        {
            throw new ArgumentException($"同一レースの買い目は1件にまとめて指定してください (重複: {string.Join(", ", duplicateRaceIds)})。", nameof(items));
        }

        // One batch Id is shared by every entry created in this call.
        var batchId = Guid.NewGuid().ToString("N");
        // The entries are built outside the lock. Select keeps the order of items, so entries[i]
        // belongs to items[i].
        var entries = items.Select(item => new VoteHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            BatchId = batchId,
            IsPending = true,
            RaceId = item.RaceId,
            KaisaiDate = item.Tickets.FirstOrDefault()?.KaisaiDate ?? string.Empty,
            TicketSummaries = VoteHistoryEntry.BuildTicketSummaries(item.Tickets),
            TotalAmount = item.Tickets.Sum(t => t.Amount),
            Status = VoteResultStatus.Unknown,
            Message = "投票実行中 (結果未確定)。この表示のまま残っている場合は IPATサイトで直接ご確認ください。",
            VotedAtUtc = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc),
            ModelName = modelName,
        }).ToList();
        lock (FileLock)
        {
            var all = LoadAllUnlocked();
            all.AddRange(entries);
            SaveUnlocked(all);
            for (var index = 0; index < entries.Count; index++)
            {
                // Logging uses the shared index to pair each entry with its own tickets, and it
                // runs only after the save has succeeded.
                IpatHistoryLog.Started(entries[index], items[index].Tickets);
            }
        }
        // The Ids come back in the same order as items.
        return entries.Select(e => e.Id).ToList();
    }

    public virtual IReadOnlyList<string> BeginBatchAttemptSafely(
        IReadOnlyList<VoteHistoryBatchItem> items,
        DateTime startedAtUtc,
        string? modelName,
        int? maxPerDay,
        bool blockExistingRace,
        IReadOnlyCollection<string>? acknowledgedAttemptIds = null,
        int acknowledgedLegacyAttemptCount = 0)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (items.Count == 0) throw new ArgumentException("投票対象を1件以上指定してください。", nameof(items));

        // All tickets across all items must share one KaisaiDate. Items with two different dates
        // throw, and so do items that hold no tickets at all, because they produce zero dates.
        var dates = items
            .SelectMany(item => item.Tickets)
            .Select(ticket => ticket.KaisaiDate)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (dates.Count != 1) throw new InvalidOperationException("開催日を一意に判定できません。");

        // The checks and the append share one lock, so no other attempt can be recorded between
        // the check and the write.
        lock (FileLock)
        {
            var entries = LoadAllUnlocked();
            // In this mode any record for the race blocks the call, whatever its status or pending
            // state.
            if (blockExistingRace && items.Any(item => entries.Any(entry => entry.RaceId == item.RaceId)))
            {
                throw new InvalidOperationException("投票試行済みのレースが含まれています。");
            }

            // Otherwise the history is checked again against what the caller already acknowledged.
            // Any matching record that is not in acknowledgedAttemptIds, or more Id-less matches
            // than acknowledgedLegacyAttemptCount, means something was recorded after the
            // confirmation.
            if (!blockExistingRace)
            {
                var acknowledgedAttemptIdSet = new HashSet<string>(
                    acknowledgedAttemptIds ?? Array.Empty<string>(),
                    StringComparer.Ordinal);
                var acknowledgedEntries = new List<VoteHistoryEntry>();
                var acknowledgedLegacyCount = 0;
                var hasMissingTicketDetailEntries = false;
                foreach (var entry in entries)
                {
                    // A record with no ticket details for a requested race counts as a match,
                    // because a duplicate cannot be ruled out.
                    var hasConflictingLegacyEntry = entry.HasMissingTicketDetails
                        && items.Any(item => item.RaceId == entry.RaceId);
                    var matched = hasConflictingLegacyEntry;
                    // Records without an Id cannot be acknowledged by Id, so they are counted
                    // instead. An Id-less, detail-less record starts at 1, and each matching
                    // ticket adds 1 more for any Id-less record.
                    var legacyCount = hasConflictingLegacyEntry && string.IsNullOrEmpty(entry.Id) ? 1 : 0;
                    // This is set only for records that have neither an Id nor ticket details.
                    hasMissingTicketDetailEntries |= legacyCount > 0;
                    var candidateTickets = items
                        .Where(item => item.RaceId == entry.RaceId)
                        .SelectMany(item => item.Tickets);
                    foreach (var ticket in entry.FindMatchingTickets(candidateTickets))
                    {
                        matched = true;
                        if (string.IsNullOrEmpty(entry.Id)) legacyCount++;
                    }

                    if (!matched)
                    {
                        continue;
                    }

                    acknowledgedLegacyCount += legacyCount;
                    // Records whose Id the caller already acknowledged are skipped. Id-less
                    // records are accounted for only through acknowledgedLegacyCount.
                    if (!string.IsNullOrEmpty(entry.Id) && !acknowledgedAttemptIdSet.Contains(entry.Id))
                    {
                        acknowledgedEntries.Add(entry);
                    }
                }

                // && binds tighter than ||. The call throws if any unacknowledged record lacks
                // details, or if an Id-less, detail-less record was seen and the legacy count is
                // above the acknowledged count.
                if (acknowledgedEntries.Any(entry => entry.HasMissingTicketDetails) ||
                    hasMissingTicketDetailEntries && acknowledgedLegacyCount > acknowledgedLegacyAttemptCount)
                {
                    throw new InvalidOperationException(
                        "投票記録に買い目の明細がなく、重複を確認できません。確認画面で記録を確認し、了承してください。");
                }
                // Any non-empty acknowledgedEntries ends in an exception at one of these three
                // checks. Their order only decides which message is shown.
                if (acknowledgedEntries.Any(entry => entry.Status != VoteResultStatus.Unknown))
                {
                    throw new InvalidOperationException("確認後に、同じ買い目の投票が結果不明のまま記録されました。");
                }
                if (acknowledgedEntries.Count > 0 ||
                    acknowledgedLegacyCount > acknowledgedLegacyAttemptCount)
                {
                    throw new InvalidOperationException("確認後に同じ買い目の投票記録が追加されました。");
                }
            }

            // Example: recorded 8000, new 3000 and a maximum of 10000 give 11000, which throws. A
            // sum of exactly 10000 is allowed.
            if (maxPerDay.HasValue)
            {
                // Pending and failed records count toward the day total, because status is not
                // filtered.
                var recordedAmount = entries
                    .Where(entry => !IsWin5Entry(entry))
                    .Where(entry => string.Equals(GetKaisaiDate(entry), dates[0], StringComparison.Ordinal))
                    .Sum(entry => entry.TotalAmount);
                var newAmount = items.SelectMany(item => item.Tickets).Sum(ticket => ticket.Amount);
                if (recordedAmount + newAmount > maxPerDay.Value)
                {
                    throw new InvalidOperationException("確認中に他の投票が記録され、1日上限の残額を超えました。");
                }
            }

            // A single item gets a null BatchId here, whereas BeginBatchAttempt always sets one.
            var batchId = items.Count > 1 ? Guid.NewGuid().ToString("N") : null;
            var entriesToAppend = items.Select(item => new VoteHistoryEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                BatchId = batchId,
                IsPending = true,
                RaceId = item.RaceId,
                KaisaiDate = item.Tickets.FirstOrDefault()?.KaisaiDate ?? string.Empty,
                TicketSummaries = VoteHistoryEntry.BuildTicketSummaries(item.Tickets),
                TotalAmount = item.Tickets.Sum(ticket => ticket.Amount),
                Status = VoteResultStatus.Unknown,
                Message = "投票実行中 (結果未確定)。この表示のまま残っている場合は IPATサイトで直接ご確認ください。",
                VotedAtUtc = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc),
                ModelName = modelName,
            }).ToList();
            entries.AddRange(entriesToAppend);
            // The save comes before logging, so a failed write logs nothing and returns no Ids.
            SaveUnlocked(entries);
            for (var index = 0; index < entriesToAppend.Count; index++)
            {
                IpatHistoryLog.Started(entriesToAppend[index], items[index].Tickets);
            }
            return entriesToAppend.Select(entry => entry.Id).ToList();
        }
    }

    public virtual void CompleteBatchAttempt(IReadOnlyList<string> attemptIds, VoteResult result)
    {
        if (attemptIds == null) throw new ArgumentNullException(nameof(attemptIds));
        if (result == null) throw new ArgumentNullException(nameof(result));
        // An empty list returns at once, without loading the file.
        if (attemptIds.Count == 0) return;
        // Duplicate Ids collapse into one, so the counts below are against distinct Ids.
        var targetIds = new HashSet<string>(attemptIds, StringComparer.Ordinal);
        lock (FileLock)
        {
            var entries = LoadAllUnlocked();
            // A never-executed result deletes the pending records instead of completing them.
            if (result.IsNeverExecuted)
            {
                DiscardNeverExecutedAttemptsUnlocked(entries, targetIds, result);
                return;
            }
            var updated = 0;
            // Every record whose Id matches is overwritten, including records that were already
            // completed. updated counts records, not distinct Ids.
            foreach (var entry in entries)
            {
                if (!targetIds.Contains(entry.Id)) continue;
                entry.IsPending = false;
                entry.Status = result.Status;
                entry.Message = result.Message;
                updated++;
            }
            // The missing Ids are those in the target set that appear in no loaded record.
            if (updated < targetIds.Count)
            {
                Log.Warning(
                    "一括投票の確定更新で {Missing} 件の対象が見つかりませんでした (対象 {Total} 件、MissingAttemptIds={MissingAttemptIds})",
                    targetIds.Count - updated, targetIds.Count,
                    targetIds.Except(entries.Select(e => e.Id)).ToArray());
            }
            // Nothing matched, so the file is left untouched and nothing is logged.
            if (updated == 0) return;
            SaveUnlocked(entries);
            foreach (var entry in entries.Where(e => targetIds.Contains(e.Id)))
            {
                IpatHistoryLog.Updated(entry, result, "Completed", updatedRecord: true);
            }
        }
    }

    private void DiscardNeverExecutedAttemptsUnlocked(
        List<VoteHistoryEntry> entries, HashSet<string> targetIds, VoteResult result)
    {
        // Only pending records are removed, so a completed record with a target Id stays. The list
        // is copied first because RemoveAll returns only a count.
        var discarded = entries.Where(e => targetIds.Contains(e.Id) && e.IsPending).ToList();
        var removed = entries.RemoveAll(e => targetIds.Contains(e.Id) && e.IsPending);
        if (removed < targetIds.Count)
        {
            // Ids that exist but are no longer pending are reported as missing too, because the
            // list is built from discarded.
            Log.Warning(
                "未実行が確定した投票の先行記録のうち {Missing} 件が見つかりませんでした (対象 {Total} 件、Reason={Reason}, MissingAttemptIds={MissingAttemptIds})",
                targetIds.Count - removed, targetIds.Count, result.Reason,
                targetIds.Except(discarded.Select(e => e.Id)).ToArray());
        }
        if (removed == 0) return;
        // Reason is dereferenced with !, so a never-executed result needs a Reason. The journal
        // marker is written before the save and deleted only after it succeeds, so a failed save
        // leaves the marker for Recover on later loads.
        var marker = _neverExecuted.Record(discarded, result.Reason!.Value);
        SaveUnlocked(entries);
        _neverExecuted.Delete(marker);
        foreach (var entry in discarded)
        {
            // updatedRecord is true when other records for the same race are still in the history.
            IpatHistoryLog.Updated(entry, result, "Removed",
                updatedRecord: entries.Any(e => e.RaceId == entry.RaceId));
        }
        Log.Information(
            "投票が実行されなかったため先行記録を削除しました ({Removed} 件、Reason={Reason})",
            removed, result.Reason);
    }

    public virtual string BeginAttemptWin5(
        string raceId,
        Win5VoteTicket ticket,
        DateTime startedAtUtc)
    {
        if (string.IsNullOrWhiteSpace(raceId))
            throw new ArgumentException("raceId を指定してください。", nameof(raceId));
        if (ticket == null)
            throw new ArgumentNullException(nameof(ticket));

        // The record is flagged IsWin5 and keeps one summary string built from the ticket. No
        // ModelName is set.
        var entry = new VoteHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            IsPending = true,
            RaceId = raceId,
            KaisaiDate = ticket.KaisaiDate,
            IsWin5 = true,
            TicketSummaries = new List<string> { ticket.ToIpatGoDataString() },
            TotalAmount = ticket.TotalAmount,
            Status = VoteResultStatus.Unknown,
            Message = "投票実行中 (結果未確定)。この表示のまま残っている場合は IPATサイトで直接ご確認ください。",
            VotedAtUtc = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc),
        };
        Append(entry);
        // Logged with a fixed WIN5 label and the ticket's combination count instead of a ticket
        // list.
        IpatHistoryLog.Started(entry, new[] { "WIN5" }, ticket.CombinationCount);
        return entry.Id;
    }

    /// <summary>
    /// 記録済みの投票試行を、実際の結果 (成功・失敗・判定不能) で確定する。
    /// </summary>
    public virtual void CompleteAttempt(string attemptId, VoteResult result)
    {
        if (string.IsNullOrWhiteSpace(attemptId))
            throw new ArgumentException("attemptId を指定してください。", nameof(attemptId));
        if (result is null) throw new ArgumentNullException(nameof(result));
        lock (FileLock)
        {
            var entries = LoadAllUnlocked();
            // The single Id is wrapped in a set so it shares the batch discard path.
            if (result.IsNeverExecuted)
            {
                DiscardNeverExecutedAttemptsUnlocked(
                    entries,
                    new HashSet<string>(new[] { attemptId }, StringComparer.Ordinal),
                    result);
                return;
            }
            // If Ids repeat, only the first matching record is completed.
            var entry = entries.FirstOrDefault(e => e.Id == attemptId);
            // A missing record is only logged, so the caller gets no exception.
            if (entry == null)
            {
                Log.Warning("投票履歴の確定更新対象が見つかりませんでした (AttemptId={AttemptId})", attemptId);
                return;
            }
            entry.IsPending = false;
            entry.Status = result.Status;
            entry.Message = result.Message;
            SaveUnlocked(entries);
            IpatHistoryLog.Updated(entry, result, "Completed", updatedRecord: true);
        }
    }

    private void SaveUnlocked(List<VoteHistoryEntry> entries)
    {
        // Creates the folder on first save, for example under a fresh profile.
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = Newtonsoft.Json.JsonConvert.SerializeObject(entries, Newtonsoft.Json.Formatting.Indented);
        // 途中でプロセスが落ちても既存履歴を失わないよう、一時ファイルへ保存してから置き換える
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// 指定レースが投票済みか。
    /// </summary>
    public virtual bool HasSuccessfulVote(string raceId)
    {
        // Pending records are excluded, and only Success counts.
        return LoadAll().Any(e => e.RaceId == raceId && !e.IsPending && e.Status == VoteResultStatus.Success);
    }

    /// <summary>
    /// <paramref name="raceId"/> への投票試行が記録されているか。
    /// 投票実行の有無や結果に関わらず、同じレースへ2回投票しないための判定に使う。
    /// </summary>
    public virtual bool HasVoteAttempt(string raceId)
    {
        // Any record counts, whether pending, failed or unknown.
        lock (FileLock) { return LoadAllUnlocked().Any(e => e.RaceId == raceId); }
    }

    /// <summary>
    /// 現在読み込める投票履歴の <see cref="VoteHistoryEntry.RaceId"/> 集合のスナップショット。
    /// </summary>
    public virtual IReadOnlySet<string> GetVoteHistorySnapshot()
    {
        // A fresh ordinal set, so later changes to the history do not alter it.
        lock (FileLock) { return new HashSet<string>(LoadAllUnlocked().Select(e => e.RaceId), StringComparer.Ordinal); }
    }

    /// <summary>
    /// 指定日に記録された投票エントリを返す。
    /// </summary>
    public virtual IReadOnlyList<VoteHistoryEntry> GetEntriesForDate(DateTime date)
    {
        // The local date of the vote time is compared with date.Date, ignoring date's Kind. A vote
        // late in the UTC day can therefore fall on the next local day.
        return LoadAll()
            .Where(e => e.VotedAtUtc.ToLocalTime().Date == date.Date)
            .ToList();
    }

    /// <summary>
    /// <paramref name="kaisaiDate"/> (yyyyMMdd) の未確定投票を含む投票済み合計額 (WIN5 を除く) を返す。
    /// 1日の購入上限を超えないかの判定に使う。
    /// </summary>
    public virtual int GetTotalAmountForKaisaiDate(string kaisaiDate)
    {
        if (kaisaiDate is null)
            throw new ArgumentNullException(nameof(kaisaiDate));
        // Only the length and the digits are checked. char.IsDigit also accepts non-ASCII Unicode
        // digits.
        if (kaisaiDate.Length != 8 || !kaisaiDate.All(char.IsDigit))
            throw new ArgumentException("開催日はyyyyMMddの8桁で指定してください。", nameof(kaisaiDate));

        // Uses the same locked load as LoadAll. Pending and failed records are included.
        return LoadAllStrict()
            .Where(e => !IsWin5Entry(e))
            .Where(e => string.Equals(GetKaisaiDate(e), kaisaiDate, StringComparison.Ordinal))
            .Sum(e => e.TotalAmount);
    }

    private static bool IsWin5Entry(VoteHistoryEntry entry)
    {
        // Also catches records that lack the IsWin5 flag but have a summary whose fourth
        // comma-separated field is WIN5, in any case.
        return entry.IsWin5 || entry.TicketSummaries.Any(summary =>
        {
            var fields = summary.Split(',');
            return fields.Length > 3
                && string.Equals(fields[3], "WIN5", StringComparison.OrdinalIgnoreCase);
        });
    }

    private static string GetKaisaiDate(VoteHistoryEntry entry)
    {
        if (!string.IsNullOrEmpty(entry.KaisaiDate))
        {
            return entry.KaisaiDate;
        }
        // When KaisaiDate is empty, the first 8 characters of RaceId are used if they are all
        // digits. An empty result never equals a validated 8-digit date, so such records are left
        // out of totals.
        if (entry.RaceId.Length < 8 || !entry.RaceId.Take(8).All(char.IsDigit))
        {
            return string.Empty;
        }
        return entry.RaceId[..8];
    }

    /// <summary>
    /// 指定レースの最新の投票エントリを返す（失敗分も含む履歴メッセージ用）。
    /// </summary>
    public virtual VoteHistoryEntry? GetLatestEntryForRace(string raceId)
    {
        // OrderByDescending is stable, so on equal times the record that comes first in the file
        // is returned.
        return LoadAll()
            .Where(e => e.RaceId == raceId)
            .OrderByDescending(e => e.VotedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// レースID別に最新の投票エントリを返す辞書（失敗分も含む履歴メッセージ用）。
    /// </summary>
    public virtual IReadOnlyDictionary<string, VoteHistoryEntry> GetLatestEntriesByRaceId()
    {
        var dict = new Dictionary<string, VoteHistoryEntry>(StringComparer.Ordinal);
        foreach (var entry in LoadAll())
        {
            // The strict > keeps the record that comes first in the file when times are equal.
            if (!dict.TryGetValue(entry.RaceId, out var existing) || entry.VotedAtUtc > existing.VotedAtUtc)
                dict[entry.RaceId] = entry;
        }
        return dict;
    }

    /// <summary>
    /// レースID別に投票試行履歴をすべて返す（再投票確認用）。
    /// </summary>
    public virtual IReadOnlyDictionary<string, IReadOnlyList<VoteHistoryEntry>> GetEntriesByRaceId()
    {
        var dict = new Dictionary<string, List<VoteHistoryEntry>>(StringComparer.Ordinal);
        foreach (var entry in LoadAll())
        {
            if (!dict.TryGetValue(entry.RaceId, out var entries))
            {
                entries = new List<VoteHistoryEntry>();
                dict[entry.RaceId] = entries;
            }
            entries.Add(entry);
        }
        // Each race's list is sorted oldest first, and OrderBy keeps file order when times are
        // equal.
        return dict.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<VoteHistoryEntry>)kv.Value.OrderBy(e => e.VotedAtUtc).ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// 指定レースの投票試行履歴をすべて返す（再投票確認用）。
    /// </summary>
    public virtual IReadOnlyList<VoteHistoryEntry> GetEntriesForRace(string raceId)
    {
        // Sorted oldest first, and equal times stay in file order.
        return LoadAll()
            .Where(e => e.RaceId == raceId)
            .OrderBy(e => e.VotedAtUtc)
            .ToList();
    }

    /// <summary>
    /// 履歴を全件読み込む（上限額の判定用）。
    /// </summary>
    public virtual IReadOnlyList<VoteHistoryEntry> LoadAllStrict()
    {
        // Behaves exactly like LoadAll: the same lock, the same recovery pass and no extra checks.
        lock (FileLock) { return LoadAllUnlocked(); }
    }
}
