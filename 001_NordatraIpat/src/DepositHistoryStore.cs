/*
 * Persists deposit attempts as a JSON array through a reader that validates entries and blocks on
 * corrupt or quarantined files. BeginAttempt records a deposit as pending before it runs, and
 * CompleteAttempt resolves it using the returned id. Unverified entries that are pending, Unknown
 * or of zero status make HasUnverifiedAttempt true until MarkAllVerified. Every read-modify-write
 * runs under one lock, loading the whole file and rewriting it through a temporary file.
 */
using Newtonsoft.Json;
using Serilog;

namespace Nordatra.Ipat;

/// <summary>
/// IPAT入金履歴の JSON ファイルへの永続化を担う。 変更は単一プロセス・単一スレッド (UIスレッド) を前提とするが、
/// 競合時にファイルが壊れない排他と原子的な書き込みだけは行う (VoteHistoryStore と同じ方針)。
/// </summary>
public class DepositHistoryStore
{
    /// <summary>
    /// Static, so one lock serializes all instances in the process, whatever file each one uses.
    /// </summary>
    private static readonly object FileLock = new();
    private readonly string _filePath;
    private readonly HistoryFileReader<DepositHistoryEntry> _reader;

    public static string DefaultFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreMex",
            "deposit-history.json");

    public DepositHistoryStore(string? filePath = null)
    {
        _filePath = string.IsNullOrWhiteSpace(filePath) ? DefaultFilePath : filePath!;
        // An entry with an undefined Status or a negative Amount makes the whole file count as
        // corrupt when it is loaded.
        _reader = new HistoryFileReader<DepositHistoryEntry>(
            _filePath,
            "Deposit",
            entry => Enum.IsDefined(entry.Status) && entry.Amount >= 0);
    }

    public virtual IReadOnlyList<DepositHistoryEntry> LoadAll()
    {
        lock (FileLock)
        {
            return LoadAllUnlocked();
        }
    }

    private List<DepositHistoryEntry> LoadAllUnlocked() => _reader.Load();

    /// <summary>履歴の欠落に対する利用者の了承が記録済みかどうか。</summary>
    public bool HasAcknowledgedHistoryLoss
    {
        get
        {
            lock (FileLock)
            {
                return _reader.HasAcknowledgedHistoryLoss;
            }
        }
    }

    /// <summary>
    /// 履歴の欠落を利用者が了承し、破損した原本を保全した上で空の履歴から記録を再開する。
    /// 成功すれば true (以降 Load は空の履歴を返し、記録は再開される)。失敗は IOException。
    /// </summary>
    public virtual bool AcknowledgeHistoryLoss()
    {
        lock (FileLock)
        {
            return _reader.AcknowledgeHistoryLoss();
        }
    }

    /// <summary>
    /// 処理結果を追加する。
    /// </summary>
    public virtual void Append(DepositHistoryEntry entry)
    {
        if (entry is null)
            throw new ArgumentNullException(nameof(entry));

        lock (FileLock)
        {
            // Loading throws if the history is unreadable or quarantined, so nothing is appended
            // over a file that could not be read.
            var entries = LoadAllUnlocked();
            entries.Add(entry);
            SaveUnlocked(entries);
        }
    }

    /// <summary>入金開始を先に記録し、不明状態が残ると次回から制限する。</summary>
    public virtual string BeginAttempt(int amount, DateTime startedAtUtc)
    {
        // If the append below throws, no id is returned and the caller has no attempt to complete.
        var entry = new DepositHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            IsPending = true,
            Amount = amount,
            Status = VoteResultStatus.Unknown,
            Message = "入金実行中 (結果未確定)。この表示のまま残っている場合は残高照会または IPATサイトで直接ご確認ください。",
            DepositedAtUtc = DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc),
            IsVerified = false,
        };
        Append(entry);
        IpatHistoryLog.Started(entry);
        return entry.Id;
    }

    /// <summary>開始記録を確定成功・確定失敗・不確定へ更新する。</summary>
    public virtual bool CompleteAttempt(string attemptId, DepositResult result)
    {
        if (string.IsNullOrWhiteSpace(attemptId))
            throw new ArgumentException("attemptId を指定してください。", nameof(attemptId));
        if (result is null)
            throw new ArgumentNullException(nameof(result));
        lock (FileLock)
        {
            var entries = LoadAllUnlocked();
            // Ids are GUIDs from BeginAttempt; an id not found in the file returns false without
            // writing anything.
            var entry = entries.FirstOrDefault(e => e.Id == attemptId);
            if (entry is null)
            {
                Log.Warning("入金履歴の確定更新対象が見つかりませんでした (AttemptId={AttemptId})", attemptId);
                return false;
            }

            // Clearing IsPending alone does not unblock: a result with Status Unknown keeps the
            // entry blocking until it is verified.
            entry.IsPending = false;
            entry.Status = result.Status;
            entry.Message = result.Message;
            SaveUnlocked(entries);
            IpatHistoryLog.Updated(
                entry,
                "Completed",
                entries.Any(IsBlockingEntry),
                result);
            return true;
        }
    }

    private void SaveUnlocked(List<DepositHistoryEntry> entries)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        var json = JsonConvert.SerializeObject(entries, Formatting.Indented);
        // Writing to a temporary file and then moving it over the target leaves the old file whole
        // if writing fails partway. The fixed temp name relies on the lock for exclusivity within
        // this process.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>未確認の入金がある場合 (pending/Unknown) は投票を止めること。 読込失敗時は例外を送出する。</summary>
    public virtual bool HasUnverifiedAttempt() =>
        LoadAll().Any(IsBlockingEntry);

    /// <summary>未確認の履歴を利用者が全件確認したとき、投票を再開できるよう verified にマークする。</summary>
    public virtual void MarkAllVerified()
    {
        lock (FileLock)
        {
            var entries = LoadAllUnlocked();
            var changed = false;
            var changedEntries = new List<DepositHistoryEntry>();
            foreach (var entry in entries)
            {
                if (IsBlockingEntry(entry))
                {
                    entry.IsVerified = true;
                    changedEntries.Add(entry);
                    changed = true;
                }
            }

            if (changed)
            {
                SaveUnlocked(entries);
                foreach (var entry in changedEntries)
                {
                    // Every blocking entry was just verified, so none remain and false is logged
                    // directly.
                    IpatHistoryLog.Updated(entry, "Verified", hasBlockingEntry: false);
                }
            }
        }
    }

    /// <summary>
    /// Example: a verified entry never blocks. An unverified entry with IsPending false and Status
    /// Success does not block, but one with Status Unknown or the enum's zero value does.
    /// </summary>
    private static bool IsBlockingEntry(DepositHistoryEntry entry) =>
        !entry.IsVerified && (entry.IsPending || entry.Status == default || entry.Status == VoteResultStatus.Unknown);

}
