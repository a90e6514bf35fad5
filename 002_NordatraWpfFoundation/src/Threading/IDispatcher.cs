using System;

namespace Nordatra.WpfFoundation.Threading;

/// <summary>
/// Abstracts a UI dispatcher.
/// </summary>
public interface IDispatcher
{
    /// <summary>
    /// Queues the action and returns without waiting for it to run.
    /// </summary>
    void BeginInvoke(Action action);
    void Invoke(Action action);
    /// <summary>
    /// True when the calling thread may touch UI objects directly.
    /// </summary>
    bool CheckAccess();
}
