/*
 * Counts running notification work so that maintenance such as a rebuild can start only when the
 * count is zero. Enter increments the shared counter and hands back a lease whose Dispose
 * decrements it. TryEnterMaintenance atomically swaps 0 for 1, so later maintenance attempts fail
 * until its lease is disposed.
 */
using System.Threading;

namespace GalreMex.Services;

/// <summary>
/// 通知 I/O と DB 再構築の排他に使う実行中カウンタ。
/// 複数 ViewModel が呼べる静的セマフォだけにすると、通知処理がネスト時に自身でデッドロックするため、
/// 通知側は実行中カウンタでネストを許可し、再構築側は原子的にアイドル確認と保持を行う。
/// </summary>
internal sealed class NotificationActivityGate
{
    public static NotificationActivityGate Shared { get; } = new();

    private int _activeCount;

    public IDisposable Enter()
    {
        Interlocked.Increment(ref _activeCount);
        return new Lease(this);
    }

    public bool TryEnterMaintenance(out IDisposable? lease)
    {
        if (Interlocked.CompareExchange(ref _activeCount, 1, 0) != 0)
        {
            lease = null;
            return false;
        }

        lease = new Lease(this);
        return true;
    }

    private void Exit()
    {
        Interlocked.Decrement(ref _activeCount);
    }

    private sealed class Lease : IDisposable
    {
        private NotificationActivityGate? _owner;

        public Lease(NotificationActivityGate owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange clears the owner, so disposing one lease twice lowers the count only once.
            NotificationActivityGate? owner = Interlocked.Exchange(ref _owner, null);
            owner?.Exit();
        }
    }
}
