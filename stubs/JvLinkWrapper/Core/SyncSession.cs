// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using JvLinkWrapper.Core.Services.Handlers;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;

namespace JvLinkWrapper.Core;

/// <summary>1回の DataSpec 同期の結果。</summary>
public sealed class SyncResult
{
    public bool Success { get; init; }
    public int ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public int SyncedCount { get; init; }
    /// <summary>読み込んだ最新のファイルタイムスタンプ (yyyyMMddHHmmss)。</summary>
    public string? LastFileTimestamp { get; init; }
}

/// <summary>セッションの終了通知。</summary>
public sealed class SyncCompletion : EventArgs
{
    public bool IsSuccess { get; init; }
    /// <summary>セッション中に取り込んだ件数の合計。</summary>
    public int SyncedCount { get; init; }
}

/// <summary>
/// 同期セッション (JVOpen〜JVClose の束)。SyncAsync を DataSpec ごとに呼び、最後に Complete する。
/// Complete せずに破棄すると失敗として Completed が通知される。
/// </summary>
public sealed class SyncSession : IAsyncDisposable, IDisposable
{
    private readonly JvLinkCoreClient _client;
    private readonly IProgress<ProgressUpdate>? _progress;
    private int _syncedCount;
    private bool _anyFailure;
    private int _completed;

    internal SyncSession(JvLinkCoreClient client, IProgress<ProgressUpdate>? progress)
    {
        _client = client;
        _progress = progress;
    }

    /// <summary>セッション終了時に1回だけ通知される。</summary>
    public event EventHandler<SyncCompletion>? Completed;

    /// <summary>
    /// DataSpec を同期する: データフォルダから DataSpec のレコードのうちファイルタイムスタンプが
    /// FromTime 以降（ToTime があればそれ以前）のものを読み、DB へ取り込む。
    /// Option が 3・4 (セットアップ) なら成功時にセットアップ完了を記録する。
    /// </summary>
    public async Task<SyncResult> SyncAsync(JvDataSpec spec, SyncOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (Volatile.Read(ref _completed) != 0) throw new InvalidOperationException("セッションは終了しています。");
        cancellationToken.ThrowIfCancellationRequested();
        var config = DefaultDataSpecConfigs.For(spec);

        if (_client.StandIn.RefusalCode is int refusal)
        {
            _anyFailure = true;
            Contracts.Utils.JvLinkErrorGuidance.TryGetUserMessage(refusal, out var message);
            return new SyncResult { Success = false, ErrorCode = refusal, ErrorMessage = message };
        }

        // JVOpen の FROMTIME は "開始" または "開始-終了" の形
        var fromText = options.FromTime ?? "";
        var toText = options.ToTime;
        var dash = fromText.IndexOf('-');
        if (dash >= 0)
        {
            toText ??= fromText[(dash + 1)..];
            fromText = fromText[..dash];
        }
        var from = Normalize(fromText) ?? "00000000000000";
        var to = Normalize(toText);
        var recordSpecs = config.RecordSpecs
            .Where(s => options.IncludedRecordSpecs == null || options.IncludedRecordSpecs.Contains(s, StringComparer.Ordinal))
            .Where(JvLinkStandIn.RecordTypes.ContainsKey)
            .ToList();

        var total = 0;
        string? lastStamp = null;
        for (var i = 0; i < recordSpecs.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var recordSpec = recordSpecs[i];
            var records = _client.StandIn.Read(recordSpec)
                .Where(r =>
                {
                    var stamp = JvLinkStandIn.Timestamp(r);
                    return string.CompareOrdinal(stamp, from) >= 0 && (to == null || string.CompareOrdinal(stamp, to) <= 0);
                })
                .ToList();
            foreach (var r in records)
            {
                var stamp = JvLinkStandIn.Timestamp(r);
                if (lastStamp == null || string.CompareOrdinal(stamp, lastStamp) > 0) lastStamp = stamp;
            }
            total += await _client.Store.UpsertAsync(records, cancellationToken).ConfigureAwait(false);
            _progress?.Report(new ProgressUpdate
            {
                DataSpec = config.DataSpec,
                RecordSpec = recordSpec,
                Message = $"{config.DataSpec} {recordSpec}: {records.Count}件",
                Percentage = 100.0 * (i + 1) / recordSpecs.Count,
                ProcessedCount = i + 1,
                TotalCount = recordSpecs.Count,
            });
        }
        if (recordSpecs.Count == 0)
        {
            _progress?.Report(new ProgressUpdate { DataSpec = config.DataSpec, Message = $"{config.DataSpec}: 0件", Percentage = 100 });
        }

        var isSetup = options.Option is 3 or 4;
        await _client.Store.UpdateMetadataAsync(new[] { config.DataSpec }, m =>
        {
            if (lastStamp != null && (m.LastFileTimestamp == null || string.CompareOrdinal(lastStamp, m.LastFileTimestamp) > 0))
                m.LastFileTimestamp = lastStamp;
            // データが無くても、同期した時点までは取得済みとして扱う
            m.LastFileTimestamp ??= from;
            if (isSetup) m.IsSetupCompleted = true;
            m.LastSyncedAt = DateTime.Now;
        }, cancellationToken).ConfigureAwait(false);

        Interlocked.Add(ref _syncedCount, total);
        return new SyncResult { Success = true, SyncedCount = total, LastFileTimestamp = lastStamp };
    }

    /// <summary>セッションを成功として終える。</summary>
    public void Complete() => Finish(!_anyFailure);

    private void Finish(bool success)
    {
        if (Interlocked.Exchange(ref _completed, 1) != 0) return;
        Completed?.Invoke(this, new SyncCompletion { IsSuccess = success, SyncedCount = Volatile.Read(ref _syncedCount) });
    }

    public ValueTask DisposeAsync()
    {
        Finish(false);
        return ValueTask.CompletedTask;
    }

    public void Dispose() => Finish(false);

    private static string? Normalize(string? time)
    {
        if (string.IsNullOrWhiteSpace(time)) return null;
        var t = new string(time.Where(char.IsDigit).ToArray());
        return t.Length >= 14 ? t[..14] : t.PadRight(14, '0');
    }
}
