/*
 * Runs background work on the thread pool through Task.Run, rejecting a null delegate before any
 * task is created.
 */
using System;
using System.Threading.Tasks;

namespace Nordatra.WpfFoundation.Threading;

/// <summary>作業をスレッドプールで実行する <see cref="IBackgroundWorkRunner"/>。</summary>
public sealed class ThreadPoolBackgroundWorkRunner : IBackgroundWorkRunner
{
    /// <inheritdoc />
    public Task<T> RunAsync<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Task.Run(work);
    }
}
