/*
 * Declares the race database sync contract: starting a sync session with optional progress,
 * fetching realtime WIN5 data by key, cancelling, and temporary record cleanup. It also reads and
 * writes setup state for each data spec, keyed by spec name. Lookups return Result values, while
 * the setup writes are plain tasks that take a cancellation token.
 */
using JvLinkWrapper.Core;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
using GalreMex.Infrastructure;

namespace GalreMex.Services.Sync;

/// <summary>
/// レース DB の同期（セットアップ・差分の同期セッション、速報WIN5、一時レコード削除）とセットアップ状態の読み書き。
/// </summary>
public interface ISyncService : IDisposable
{
    /// <summary>設定されているデータベースファイルのパス。</summary>
    string DatabaseFilePath { get; }

    SyncSession BeginSyncSession(IProgress<ProgressUpdate>? progress = null);
    Task<Result<RealtimeWin5Response>> SyncRealtimeWin5Async(string key);
    /// <summary>実行中の同期を中断する。中断するものが無ければ Success(false)。</summary>
    Task<Result<bool>> CancelDataSyncAsync();
    Task<Result<CleanupTemporaryRecordsResponse>> CleanupTemporaryRecordsAsync();

    Result<bool> IsSetupCompleted(string dataSpec);
    Result<string?> GetLastFileTimestamp(string dataSpec);
    Result<string?> GetSetupFromTime(string dataSpec);
    Task SaveSetupFromTimeAsync(string dataSpec, string fromTime, CancellationToken ct = default);
    /// <summary>
    /// Reset and rebuild act on a set of data specs together with one setup start time.
    /// </summary>
    Task ResetSetupCompletedAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default);
    Task RebuildAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default);
    Result<IReadOnlyList<DataSpecMetadataDto>> GetAllDataSpecMetadata();
}
