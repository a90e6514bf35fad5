/*
 * Records vote attempts whose failure before running is settled, and later removes the matching
 * pending entries from history. Record writes one JSON file per call beside the history file,
 * named with a fresh GUID. The file lists each entry's Id and a SHA-256 of its serialized form,
 * plus the reason. Recover validates each such file, backs up the history and removes pending
 * Unknown entries whose Id and hash still match. It then saves the reduced list, logs each removal
 * and deletes the file. A failure warns once per key and leaves the file for the next Recover.
 */
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace Nordatra.Ipat;

/// <summary>
/// 投票を実行する前に失敗が確定した試行を記録し、対応する保留中の履歴を取り除いて復旧する。
/// <para>
/// 呼出し側は<see cref="Record"/>と<see cref="Recover"/>を直列に実行し、
/// <see cref="Recover"/>の戻り値をその時点の履歴として扱う。
/// </para>
/// </summary>
internal sealed class NeverExecutedAttemptJournal
{
    private readonly string _historyPath;
    /// <summary>
    /// Keys are file paths or "Discovery". A path's key is dropped once its file is deleted, so a
    /// later failure for that path warns again.
    /// </summary>
    private readonly HashSet<string> _reportedFailures = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="historyPath"/>は履歴ファイルのパス。未実行記録とバックアップはその隣に置く。
    /// </summary>
    internal NeverExecutedAttemptJournal(string historyPath)
    {
        _historyPath = historyPath;
    }

    /// <summary>
    /// 実行前失敗が確定した試行を記録し、記録ファイルのパスを返す。書き込めなかった場合は null。
    /// </summary>
    internal string? Record(IReadOnlyList<VoteHistoryEntry> entries, VoteFailureReason reason)
    {
        var path = _historyPath + ".never-executed-" + Guid.NewGuid().ToString("N") + ".json";
        var tempPath = path + ".tmp";
        try
        {
            var confirmation = new Confirmation
            {
                Version = 1,
                Reason = reason,
                Attempts = entries.Select(entry => new Attempt
                {
                    Id = entry.Id,
                    Hash = Hash(entry)
                }).ToList()
            };
            // Writing under a ".tmp" name and then moving means a file carrying the final ".json"
            // name is complete when Recover looks for it.
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(confirmation));
            File.Move(tempPath, path);
            return path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportFailure(path, exception);
            return null;
        }
        finally
        {
            // After a successful move the temp file is gone and File.Delete does nothing for a
            // missing file; after a failure this removes the leftover.
            Delete(tempPath);
        }
    }

    /// <summary>
    /// 履歴ファイルの隣にある未実行記録をすべて読み、内容が一致する保留中の履歴を取り除いて保存する。
    /// 取り除く前に履歴ファイルをバックアップし、処理を終えた記録は削除する。
    /// 戻り値は更新後の履歴。
    /// </summary>
    internal List<VoteHistoryEntry> Recover(List<VoteHistoryEntry> entries, Action<List<VoteHistoryEntry>> save)
    {
        string[] paths;
        try
        {
            var directory = Path.GetDirectoryName(_historyPath);
            paths = Directory.GetFiles(string.IsNullOrEmpty(directory) ? "." : directory, Path.GetFileName(_historyPath) + ".never-executed-*.json");
        }
        catch (DirectoryNotFoundException)
        {
            return entries;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportFailure("Discovery", exception);
            return entries;
        }
        foreach (var path in paths)
        {
            try
            {
                var fileName = Path.GetFileName(path);
                // For history "h.json" and file "h.json.never-executed-<32 hex digits>.json", this
                // leaves "<32 hex digits>.json", and the range below drops ".json". A suffix that
                // is not a GUID in "N" form is treated like bad content.
                var nameSuffix = fileName.Substring(Path.GetFileName(_historyPath).Length + ".never-executed-".Length);
                var suffixLength = ".json".Length;
                if (!Guid.TryParseExact(nameSuffix[..^suffixLength], "N", out var confirmationId))
                {
                    throw new JsonSerializationException("未実行記録の識別子が不正です。");
                }

                var confirmation = Read(path);
                // The hash is recomputed from the entry as it is now. An entry edited since
                // Record, for example one whose Status was set, no longer matches and stays in
                // history.
                var attributableEntries = entries.Where(entry => entry.IsPending && entry.Status == VoteResultStatus.Unknown && confirmation.Attempts.Any(attempt => attempt.Id == entry.Id && attempt.Hash == Hash(entry))).ToList();
                if (attributableEntries.Count > 0)
                {
                    // The backup is taken before save. If save throws, entries keeps its earlier
                    // list and the file stays for the next run.
                    Backup(confirmationId);
                    var updated = entries.Except(attributableEntries).ToList();
                    save(updated);
                    entries = updated;
                    var result = new VoteResult(VoteResultStatus.Failure, string.Empty, null, null, false, confirmation.Reason);
                    foreach (var entry in attributableEntries)
                    {
                        // The last argument is true when another entry for the same race remains
                        // after removal.
                        IpatHistoryLog.Updated(entry, result, "Removed", entries.Any(e => e.RaceId == entry.RaceId));
                    }
                }
                // The file is deleted even when nothing matched, so a record whose attempts are
                // already gone does not stay behind.
                if (Delete(path))
                {
                    _reportedFailures.Remove(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                ReportFailure(path, exception);
            }
        }
        return entries;
    }

    internal bool Delete(string? path)
    {
        if (path is null)
        {
            return true;
        }
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportFailure(path, exception);
            return false;
        }
    }

    private static Confirmation Read(string path)
    {
        var confirmation = JsonConvert.DeserializeObject<Confirmation>(File.ReadAllText(path));
        // Beyond the Required.Always checks made during deserialization, this demands version 1
        // and a reason VoteResult.IsNeverExecutedReason accepts. It also requires at least one
        // attempt, each with a non-blank Id and a 64-character hex hash, which is the hex length
        // of SHA-256.
        if (confirmation is null || confirmation.Version != 1 || !VoteResult.IsNeverExecutedReason(confirmation.Reason) || confirmation.Attempts is null || confirmation.Attempts.Count == 0 || confirmation.Attempts.Any(attempt => attempt is null || string.IsNullOrWhiteSpace(attempt.Id) || attempt.Hash is null || attempt.Hash.Length != 64 || !attempt.Hash.All(Uri.IsHexDigit)))
        {
            throw new JsonSerializationException("未実行記録の内容が不正です。");
        }
        return confirmation;
    }

    private void Backup(Guid confirmationId)
    {
        // A missing history file throws here and is handled in Recover. An existing backup for
        // this confirmation with the same bytes means nothing is written, as on a rerun after a
        // failed save. If its bytes differ, the name gains the SHA-256 of the current content and
        // is checked the same way.
        var current = File.ReadAllBytes(_historyPath);
        var backupPath = _historyPath + ".backup-never-executed-" + confirmationId.ToString("N");
        var existing = ReadBackup(backupPath);
        if (existing is not null)
        {
            if (current.AsSpan().SequenceEqual(existing))
            {
                return;
            }
            backupPath += '-' + Convert.ToHexString(SHA256.HashData(current));
            var content = ReadBackup(backupPath);
            if (content is not null && current.AsSpan().SequenceEqual(content))
            {
                return;
            }
        }
        var tempPath = backupPath + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, current);
            File.Move(tempPath, backupPath);
        }
        finally
        {
            Delete(tempPath);
        }
    }

    /// <summary>
    /// Only a missing file or directory means no backup; other read errors reach Recover's handler.
    /// </summary>
    private static byte[]? ReadBackup(string path)
    {
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private void ReportFailure(string key, Exception exception)
    {
        if (_reportedFailures.Add(key))
        {
            IpatLog.WarningWithoutDetails(exception, "未実行が確定した投票の履歴復旧を完了できませんでした");
        }
    }

    /// <summary>
    /// Every property not marked JsonIgnore is serialized in declaration order. Adding, renaming or
    /// reordering VoteHistoryEntry properties therefore changes the hash, and earlier records stop
    /// matching.
    /// </summary>
    private static string Hash(VoteHistoryEntry entry)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entry))));
    }

    private sealed class Confirmation
    {
        [JsonProperty(Required = Required.Always)] public int Version { get; set; }
        [JsonProperty(Required = Required.Always)] public VoteFailureReason Reason { get; set; }
        [JsonProperty(Required = Required.Always)] public List<Attempt> Attempts { get; set; } = new();
    }

    private sealed class Attempt
    {
        [JsonProperty(Required = Required.Always)] public string Id { get; set; } = string.Empty;
        [JsonProperty(Required = Required.Always)] public string Hash { get; set; } = string.Empty;
    }
}
