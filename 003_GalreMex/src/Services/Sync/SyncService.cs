/*
 * Wraps a JV-Link core client for data sync. The realtime WIN5 fetch takes a ticket from the
 * shared SyncSerializationGate and records it in _ownTicket, which lets CancelDataSyncAsync and
 * Dispose cancel it. Setup-state and metadata reads go through the separate read-only query object
 * and block on its async calls. Most methods catch exceptions, log a warning and wrap the error in
 * a Result failure. Session start, setup save, reset and rebuild delegate straight to the core
 * client, and its exceptions pass through to the caller.
 */
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;
using GalreMex.Infrastructure;
using Serilog;

namespace GalreMex.Services.Sync;

public class SyncService : ISyncService, IDisposable
{
    private readonly JvLinkCoreClient _coreClient;
    private readonly JvLinkCoreOptions _coreOptions;
    /// <summary>セットアップ状態などを読取専用で取得するためのクエリ（同期/削除の重いRPCから独立した並列チャネル）。</summary>
    private readonly IRaceDbQuery _dbQuery;
    /// <summary>同期系 RPC を直列化するゲート（同一Coreへの同時発行を防ぐ）。</summary>
    private readonly SyncSerializationGate _syncGate;
    /// <summary>本サービスが順番を確保中の同期 RPC のチケット（キャンセル用に保持、未確保時 null）。</summary>
    private SyncTicket? _ownTicket;
    /// <summary>
    /// Guards every read and write of _ownTicket, because the fetch, the cancel and Dispose can run
    /// on different threads.
    /// </summary>
    private readonly object _ownTicketLock = new();
    /// <summary>JV-Link の初期化成否。WIN5 速報取得の呼び出し側ゲートに使う。</summary>
    private readonly IJvLinkAvailability _jvLinkAvailability;
    /// <summary>
    /// Set once by Dispose so that later Dispose calls do nothing. No other method checks it.
    /// </summary>
    private bool _disposed;

    /// <summary>設定されているデータベースファイルのパス。</summary>
    public string DatabaseFilePath => _coreOptions.DatabaseFilePath;

    public SyncService(
        JvLinkCoreClient coreClient,
        JvLinkCoreOptions coreOptions,
        IRaceDbQuery dbQuery,
        SyncSerializationGate syncGate,
        IJvLinkAvailability? jvLinkAvailability = null)
    {
        _coreClient = coreClient ?? throw new ArgumentNullException(nameof(coreClient));
        _coreOptions = coreOptions ?? throw new ArgumentNullException(nameof(coreOptions));
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _syncGate = syncGate ?? throw new ArgumentNullException(nameof(syncGate));
        // The null-forgiving operator stores a missing value as null, and IsJvLinkAvailable then
        // treats null as available.
        _jvLinkAvailability = jvLinkAvailability!;
    }

    /// <summary>JV-Link が使用可能か。注入が無い環境（テスト等）では使用可能扱いとする。</summary>
    private bool IsJvLinkAvailable => _jvLinkAvailability?.IsAvailable ?? true;

    /// <summary>同期セッションを開始する。</summary>
    public SyncSession BeginSyncSession(IProgress<ProgressUpdate>? progress = null)
        => _coreClient.BeginSyncSession(progress);

    /// <summary>
    /// 速報WIN5（指定日の払戻/票数）をコアから取得して応答を返す。
    /// 永続化する/しないはこの応答を受けた側の判断。
    /// </summary>
    public async Task<Result<RealtimeWin5Response>> SyncRealtimeWin5Async(string key)
    {
        // JV-Link が初期化されていない場合は取得を行わず、Core の失敗応答と同形を返す。
        if (!IsJvLinkAvailable)
        {
            Log.Warning("速報WIN5データ取得: JV-Link が初期化されていないため取得しません (#2230): key={Key}", key);
            // The same code is used for the guidance lookup and in the response, so the message
            // matches the code. The lookup's bool result is not checked.
            JvLinkErrorGuidance.TryGetUserMessage(-1011, out var userMessage);
            // The outer Result is a Success that carries a failed response, so callers must check
            // the response's Success field as well as the Result.
            return Result<RealtimeWin5Response>.Success(new RealtimeWin5Response
            {
                Success = false,
                ErrorCode = -1011,
                ErrorMessage = userMessage,
                RecordCount = 0
            });
        }

        // 進行中の同期処理と並走しないよう、速報取得もゲートのチケットを確保してから実行する。
        using var ticket = await _syncGate.AcquireAsync(CancellationToken.None).ConfigureAwait(false);
        // Acquiring the ticket waits with no cancellation token. Until the gate grants it, this
        // call has no ticket recorded for CancelDataSyncAsync to find.
        lock (_ownTicketLock)
        {
            _ownTicket = ticket;
        }

        try
        {
            // The core call observes the ticket's token for cancellation.
            var result = await _coreClient.SyncRealtimeWin5Async(key, ticket.Token);
            return Result<RealtimeWin5Response>.Success(result);
        }
        catch (OperationCanceledException)
        {
            Log.Information("速報WIN5データ取得がキャンセルされました: key={Key}", key);
            return Result<RealtimeWin5Response>.Failure($"速報WIN5データ取得がキャンセルされました: key={key}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "速報WIN5データ取得中にエラーが発生しました: key={Key}", key);
            return Result<RealtimeWin5Response>.Failure($"速報WIN5データ取得中にエラーが発生しました: key={key}", ex);
        }
        finally
        {
            lock (_ownTicketLock)
            {
                // The field is cleared only if it still holds this call's ticket, so an
                // overlapping call's ticket is not wiped. This finally block runs before the using
                // declaration disposes the ticket.
                if (ReferenceEquals(_ownTicket, ticket))
                {
                    _ownTicket = null;
                }
            }
        }
    }

    /// <summary>
    /// 実行中のデータ同期を中断する。本サービスが順番を確保中のチケットを取り消す。
    /// </summary>
    public Task<Result<bool>> CancelDataSyncAsync()
    {
        try
        {
            SyncTicket? ticket;
            lock (_ownTicketLock)
            {
                ticket = _ownTicket;
            }
            // Returns false when no ticket is held or the gate refuses the cancel. The ticket is
            // read under the lock but cancelled outside it, so the gate call never holds the lock.
            var ok = ticket != null && _syncGate.TryCancel(ticket);
            return Task.FromResult(Result<bool>.Success(ok));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "キャンセル処理中にエラーが発生しました");
            return Task.FromResult(Result<bool>.Failure("キャンセル処理中にエラーが発生しました", ex));
        }
    }
    
    public async Task<Result<CleanupTemporaryRecordsResponse>> CleanupTemporaryRecordsAsync()
    {
        try
        {
            // Unlike the WIN5 fetch, this takes no gate ticket, so CancelDataSyncAsync cannot
            // cancel it.
            var response = await _coreClient.CleanupTemporaryRecordsAsync();
            return Result<CleanupTemporaryRecordsResponse>.Success(response);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "一時レコード削除中にエラーが発生しました");
            return Result<CleanupTemporaryRecordsResponse>.Failure("一時レコード削除中にエラーが発生しました", ex);
        }
    }
    
    public Result<bool> IsSetupCompleted(string dataSpec)
    {
        try
        {
            // 重い RPC との並走でも取得できるよう、読取専用チャネルで取得する。
            var isCompleted = _dbQuery.IsSetupCompletedAsync(dataSpec).GetAwaiter().GetResult();
            return Result<bool>.Success(isCompleted);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "セットアップ状態の取得に失敗しました: dataSpec={DataSpec}", dataSpec);
            return Result<bool>.Failure($"セットアップ状態の取得に失敗しました: dataSpec={dataSpec}", ex);
        }
    }

    public Result<string?> GetLastFileTimestamp(string dataSpec)
    {
        try
        {
            // 重い RPC との並走でも取得できるよう、読取専用チャネルで取得する。
            var lastFileTimestamp = _dbQuery.GetLastFileTimestampAsync(dataSpec).GetAwaiter().GetResult();
            return Result<string?>.Success(lastFileTimestamp);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "最終タイムスタンプの取得に失敗しました: dataSpec={DataSpec}", dataSpec);
            return Result<string?>.Failure($"最終タイムスタンプの取得に失敗しました: dataSpec={dataSpec}", ex);
        }
    }

    public Result<string?> GetSetupFromTime(string dataSpec)
    {
        try
        {
            // 読取専用チャネルで取得する。
            var value = _dbQuery.GetSetupFromTimeAsync(dataSpec).GetAwaiter().GetResult();
            return Result<string?>.Success(value);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SetupFromTimeの取得に失敗しました: dataSpec={DataSpec}", dataSpec);
            return Result<string?>.Failure($"SetupFromTimeの取得に失敗しました: dataSpec={dataSpec}", ex);
        }
    }

    /// <summary>
    /// Straight delegations, with no try/catch and no gate, so exceptions and cancellation from the
    /// core reach the caller unchanged.
    /// </summary>
    public Task SaveSetupFromTimeAsync(string dataSpec, string fromTime, CancellationToken ct = default)
        => _coreClient.SaveSetupFromTimeAsync(dataSpec, fromTime, ct);

    public Task ResetSetupCompletedAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default)
        => _coreClient.ResetSetupCompletedAsync(dataSpecs, setupFromTime, ct);

    public Task RebuildAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default)
        => _coreClient.RebuildAsync(dataSpecs, setupFromTime, ct);
    
    public Result<IReadOnlyList<DataSpecMetadataDto>> GetAllDataSpecMetadata()
    {
        try
        {
            // 読取専用チャネルで取得する（重い RPC との並走でも空にならない）。
            var metadata = _dbQuery.GetAllDataSpecMetadataAsync().GetAwaiter().GetResult();
            return Result<IReadOnlyList<DataSpecMetadataDto>>.Success(metadata);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DataSpecMetadataの取得に失敗しました");
            return Result<IReadOnlyList<DataSpecMetadataDto>>.Failure("DataSpecMetadataの取得に失敗しました", ex);
        }
    }
    
    /// <summary>
    /// Dispose only cancels a held ticket and sets the flag. It does not dispose the gate, the
    /// query or the core client.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // 確保中のチケットがあれば取り消し、実行中の同期でアプリ終了を妨げないようにする。
            SyncTicket? ticket;
            lock (_ownTicketLock)
            {
                ticket = _ownTicket;
            }
            if (ticket != null)
            {
                // The result of TryCancel is ignored, since Dispose has nothing to report.
                _syncGate.TryCancel(ticket);
            }
            // JvLinkCoreClient は DI コンテナが所有するため、ここでは Dispose しない。
            _disposed = true;
        }
    }
}
