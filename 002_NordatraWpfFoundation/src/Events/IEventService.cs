using System;
using System.Threading.Tasks;

namespace Nordatra.WpfFoundation.Events;

/// <summary>JV-Link のイベント通知を購読し、表示用の情報にして知らせる。</summary>
public interface IEventService
{
    /// <summary>表示用の情報にできた通知ごとに発生する（通知元のスレッドで）。</summary>
    event EventHandler<EventDisplayInfo>? EventReceived;

    /// <summary>購読中なら true。</summary>
    bool IsSubscribed { get; }

    /// <summary>すべての種別の通知を購読する。</summary>
    Task StartWithoutFilterAsync();

    /// <summary>購読をやめる。</summary>
    Task StopAsync();
}
