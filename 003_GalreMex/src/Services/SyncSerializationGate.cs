namespace GalreMex.Services;

/// <summary>
/// 同一 Core（JV-Link の pipe）への同期系 RPC を1本ずつに直列化するゲート。
/// 呼び出し側は <see cref="AcquireAsync"/> で順番（<see cref="SyncTicket"/>）を得て、その
/// <see cref="SyncTicket.Token"/> を RPC に渡し、終わったら破棄して次に譲る。
/// </summary>
public sealed class SyncSerializationGate
{
    private readonly SemaphoreSlim _turn = new(1, 1);

    /// <summary>順番を待って確保する。待機中に <paramref name="cancellationToken"/> が取り消されれば OperationCanceledException。</summary>
    public async Task<SyncTicket> AcquireAsync(CancellationToken cancellationToken)
    {
        await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new SyncTicket(this, cancellationToken);
    }

    /// <summary>
    /// このゲートのチケットを取り消す（実行中の RPC の Token を取り消す）。
    /// 既に返却済み・他のゲートのチケットなら何もせず false。
    /// </summary>
    public bool TryCancel(SyncTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        return ReferenceEquals(ticket.Gate, this) && ticket.Cancel();
    }

    internal void Release() => _turn.Release();
}

/// <summary>
/// <see cref="SyncSerializationGate"/> の順番。破棄で順番を返す。
/// Token は確保時の呼び出し側トークンと、ゲート経由の取り消しのどちらでも取り消される。
/// </summary>
public sealed class SyncTicket : IDisposable
{
    private readonly CancellationTokenSource _cts;
    private readonly object _lock = new();
    private bool _released;

    internal SyncTicket(SyncSerializationGate gate, CancellationToken callerToken)
    {
        Gate = gate;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        Token = _cts.Token;
    }

    internal SyncSerializationGate Gate { get; }

    /// <summary>RPC に渡すトークン。</summary>
    public CancellationToken Token { get; }

    internal bool Cancel()
    {
        lock (_lock)
        {
            if (_released) return false;
            _cts.Cancel();
            return true;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_released) return;
            _released = true;
            _cts.Dispose();
        }
        Gate.Release();
    }
}
