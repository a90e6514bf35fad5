/*
 * Wraps a WPF Dispatcher that is fixed at construction: the application's, the constructing
 * thread's, or that of a given DispatcherObject. BeginInvoke queues an action asynchronously.
 * Invoke runs the action inline on the owning thread and otherwise blocks until it has run. Once
 * shutdown has started, both calls drop cross-thread actions silently instead of throwing. Timers
 * made by CreateBackgroundTimer are bound to the same dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Nordatra.WpfFoundation.Threading;

/// <summary>
/// WPF の <see cref="Dispatcher"/> を包む <see cref="IDispatcher"/> 実装。
/// 既定ではアプリケーション（UI スレッド）のディスパッチャーを使う。
/// </summary>
public sealed class WpfDispatcher : IDispatcher
{
    private readonly Dispatcher _dispatcher;

    /// <summary>アプリケーションのディスパッチャー（なければ生成したスレッドのもの）を使う。</summary>
    public WpfDispatcher()
        : this(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
    {
    }

    private WpfDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>ディスパッチャーの終了処理が始まっていれば true（以後の呼び出しは実行されない）。</summary>
    public bool HasShutdownStarted => _dispatcher.HasShutdownStarted;

    /// <summary><paramref name="dependencyObject"/> が属するスレッドのディスパッチャーを包む。</summary>
    public static WpfDispatcher For(DispatcherObject dependencyObject)
    {
        ArgumentNullException.ThrowIfNull(dependencyObject);
        return new WpfDispatcher(dependencyObject.Dispatcher);
    }

    /// <summary>アプリケーションがあればその UI スレッドのディスパッチャーを、なければ null を返す。</summary>
    public static WpfDispatcher? TryGetApplicationThread()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Unlike the parameterless constructor, this returns null when no Application exists
        // instead of falling back to the calling thread's dispatcher.
        return dispatcher is null ? null : new WpfDispatcher(dispatcher);
    }

    /// <summary>このディスパッチャーで Background 優先度に動くタイマーを作る（開始はしない）。</summary>
    public DispatcherTimer CreateBackgroundTimer(TimeSpan interval)
        => new(DispatcherPriority.Background, _dispatcher) { Interval = interval };

    /// <inheritdoc />
    public void BeginInvoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // After shutdown starts the action is discarded without an error, so callers cannot rely
        // on it running.
        if (!_dispatcher.HasShutdownStarted)
        {
            _dispatcher.BeginInvoke(action);
        }
    }

    /// <inheritdoc />
    public void Invoke(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // On the owning thread the action runs directly even during shutdown; the shutdown check
        // guards only the cross-thread path.
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else if (!_dispatcher.HasShutdownStarted)
        {
            _dispatcher.Invoke(action);
        }
    }

    /// <inheritdoc />
    public bool CheckAccess() => _dispatcher.CheckAccess();
}
