// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using JvLinkWrapper.Protocol.Messages;

namespace JvLinkWrapper.Core;

/// <summary>
/// JV-Link のイベント通知 (JVWatchEvent) の発生源。JV-Link の COM サーバーが無い環境では
/// 通知が届かないため、開始しても何も通知しない。
/// </summary>
public sealed class JvLinkEventSource : IJvLinkEventSource
{
    public event EventHandler<JvLinkEventArgs>? EventReceived
    {
        add { }
        remove { }
    }

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;
}
