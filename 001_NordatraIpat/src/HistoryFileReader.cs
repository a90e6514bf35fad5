/*
 * Reads a history JSON file of T for the history stores and manages recovery when the file is
 * corrupt. Load returns an empty list for a missing file and checks every entry with the supplied
 * predicate. On bad content it moves the file aside with a .corrupt suffix, and while that file
 * exists every later Load throws. AcknowledgeHistoryLoss backs up the damaged files, writes an
 * acknowledgement marker and an empty history, and then removes the quarantine. Thrown exceptions
 * carry a Data flag telling callers the failure was already logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Serilog;

namespace Nordatra.Ipat;

public static class HistoryReadDiagnostics
{
    private const string ReportedKey = "Nordatra.Ipat.HistoryReadDiagnostics.Reported";

    public static bool WasReported(Exception exception) =>
        exception.Data[ReportedKey] is true;

    internal static IOException CreateReportedIOException(string message)
    {
        var exception = new IOException(message);
        exception.Data[ReportedKey] = true;
        return exception;
    }

    /// <summary>
    /// The new exception replaces the source without wrapping it, keeping for callers only the
    /// access-denied versus I/O distinction.
    /// </summary>
    internal static Exception CreateReportedException(Exception source, string message)
    {
        Exception exception = source is UnauthorizedAccessException
            ? new UnauthorizedAccessException(message)
            : new IOException(message);
        exception.Data[ReportedKey] = true;
        return exception;
    }
}

internal sealed class HistoryFileReader<T>
    where T : class
{
    private const string AcknowledgementSuffix = ".acknowledged";
    private const string CorruptSuffix = ".corrupt";
    private const string BackupSuffix = ".backup-";
    private const string ResumeTemporarySuffix = ".resume-";
    private const string TemporarySuffix = ".tmp";

    private readonly string _filePath;
    private readonly string _historyKind;
    private readonly Func<T, bool> _isValidEntry;
    /// <summary>
    /// Limits error logging to once per run of failures; a successful Load or acknowledgement
    /// clears it.
    /// </summary>
    private bool _failureReported;

    internal HistoryFileReader(string filePath, string historyKind, Func<T, bool> isValidEntry)
    {
        _filePath = filePath;
        _historyKind = historyKind;
        _isValidEntry = isValidEntry;
    }

    /// <summary>利用者が履歴の欠落を了承済みかどうか (空の履歴から再開してよい状態)。</summary>
    internal bool HasAcknowledgedHistoryLoss =>
        File.Exists(_filePath + AcknowledgementSuffix);

    /// <summary>
    /// 履歴の欠落を利用者が了承したとき、破損した原本を保全した上で空の履歴から記録を再開する。
    /// 欠落が無い状態では何もせず false を返す。
    /// 成功時は true。失敗は <see cref="IOException"/> を送出する (保全できないまま再開しない)。
    /// </summary>
    internal bool AcknowledgeHistoryLoss()
    {
        try
        {
            var quarantined = HasQuarantinedFile();
            var fileExists = true;
            var parsed = false;
            try
            {
                var json = File.ReadAllText(_filePath);
                try
                {
                    Deserialize(json);
                    parsed = true;
                }
                catch (JsonException)
                {
                    // 復元できない内容は破損として扱う。
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                fileExists = false;
            }

            // Example: with no .corrupt file and a main file that parses, or with no main file at
            // all, nothing is lost, so false is returned without writing.
            if (!quarantined && (!fileExists || parsed))
            {
                // 欠落がない (再試行時点では問題の無い) 了承は誤操作として失敗にする。
                return false;
            }

            // Backups get new GUID names and never overwrite, so every damaged copy is kept before
            // anything is replaced.
            if (fileExists && !parsed)
            {
                Backup(_filePath);
            }

            if (quarantined)
            {
                Backup(_filePath + CorruptSuffix);
            }

            var acknowledgedPath = _filePath + AcknowledgementSuffix;
            var acknowledgedAt = DateTime.UtcNow;
            // The order matters: the .corrupt file is deleted last, so if any earlier step throws,
            // Load still finds the quarantine and keeps blocking.
            WriteAtomically(acknowledgedPath, acknowledgedAt.ToString("O"));

            // A main file that parsed is kept as it is; only unreadable content is replaced with
            // an empty array.
            if (!parsed)
            {
                WriteAtomically(_filePath, "[]");
            }

            if (quarantined)
            {
                File.Delete(_filePath + CorruptSuffix);
            }

            _failureReported = false;
            Log.Information(
                "利用者が履歴の欠落を了承し、原本を保全して記録を再開しました (HistoryKind={HistoryKind})",
                _historyKind);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            IpatLog.WarningWithoutDetails(ex, "履歴の保全・再開に失敗しました (HistoryKind={HistoryKind})", _historyKind);
            // This logs only if no failure is already being reported, but the warning above is
            // always written.
            ReportFailure(
                ex,
                "ResumeFailed",
                null,
                null);
            throw HistoryReadDiagnostics.CreateReportedIOException(
                "履歴を保全して再開できませんでした。ファイルの使用中・空き容量・アクセス権を確認してください。");
        }
    }

    private static void Backup(string path) =>
        File.Copy(path, path + BackupSuffix + Guid.NewGuid().ToString("N"), overwrite: false);

    private static void WriteAtomically(string path, string content)
    {
        // A fresh name for each write keeps concurrent or leftover temp files from colliding.
        var tempPath = path + ResumeTemporarySuffix + Guid.NewGuid().ToString("N") + TemporarySuffix;
        try
        {
            File.WriteAllText(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file is gone, and deleting a missing file does
                // not throw; this removes leftovers from a failed write.
                File.Delete(tempPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                IpatLog.WarningWithoutDetails(ex, "履歴再開用の一時ファイルを削除できませんでした");
            }
        }
    }

    private List<T> Deserialize(string json)
    {
        var deserialized = JsonConvert.DeserializeObject<List<T>>(json);
        // A single null or invalid entry rejects the whole list, and the JSON literal null is
        // rejected too. Throwing a JsonException subtype sends these cases into Load's
        // corrupt-file handling.
        if (deserialized is null ||
            deserialized.Any(entry => entry is null || !_isValidEntry(entry)))
        {
            throw new JsonSerializationException("履歴の内容を復元できません。");
        }

        return deserialized;
    }

    internal List<T> Load()
    {
        var failureKind = "ReadFailure";
        try
        {
            // Once a .corrupt file exists, loading stays blocked, whatever the main file holds,
            // until the loss is acknowledged.
            if (HasQuarantinedFile())
            {
                failureKind = "Quarantined";
                throw new IOException("退避された履歴の復旧が必要です。");
            }

            string json;
            try
            {
                json = File.ReadAllText(_filePath);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                // A missing file or folder counts as an empty history, not a failure.
                _failureReported = false;
                return new List<T>();
            }

            var entries = Deserialize(json);
            _failureReported = false;
            return entries;
        }
        catch (JsonException ex)
        {
            var quarantined = false;
            string? quarantineExceptionType = null;
            string? quarantineHResult = null;
            try
            {
                // Overwrite is false. If the move fails, the corrupt file stays in place and the
                // next Load fails on it again.
                File.Move(_filePath, _filePath + CorruptSuffix, overwrite: false);
                quarantined = true;
            }
            catch (Exception moveEx) when (moveEx is IOException || moveEx is UnauthorizedAccessException)
            {
                quarantineExceptionType = moveEx.GetType().Name;
                quarantineHResult = $"0x{moveEx.HResult:X8}";
            }

            ReportFailure(ex, quarantined ? "InvalidJsonQuarantined" : "InvalidJsonQuarantineFailed", quarantineExceptionType, quarantineHResult);
            throw HistoryReadDiagnostics.CreateReportedException(
                ex,
                "履歴が破損しているため確認できません。履歴の復旧が必要です。");
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ReportFailure(ex, failureKind);
            throw HistoryReadDiagnostics.CreateReportedException(
                ex,
                "履歴ファイルを確認できません。アクセス権と履歴の復旧方法を確認してください。");
        }
    }

    private bool HasQuarantinedFile()
    {
        try
        {
            // GetAttributes separates not-found from other errors: access-denied or I/O failures
            // propagate instead of being taken as no quarantine.
            File.GetAttributes(_filePath + CorruptSuffix);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
        {
            return false;
        }
    }

    private void ReportFailure(
        Exception exception,
        string failureKind,
        string? quarantineExceptionType = null,
        string? quarantineHResult = null)
    {
        if (_failureReported)
        {
            return;
        }

        _failureReported = true;
        IpatLog.ErrorWithoutDetails(
            exception,
            "履歴を確認できないため投票・入金をブロックしました (HistoryKind={HistoryKind}, FailureKind={FailureKind}, QuarantineExceptionType={QuarantineExceptionType}, QuarantineHResult={QuarantineHResult})",
            _historyKind,
            failureKind,
            quarantineExceptionType,
            quarantineHResult);
    }
}
