using System;
using System.Threading.Tasks;

namespace Nordatra.WpfFoundation.Threading;

/// <summary>Runs work on a background thread.</summary>
public interface IBackgroundWorkRunner
{
    /// <summary>
    /// The returned task completes with the value produced by work off the calling thread.
    /// </summary>
    Task<T> RunAsync<T>(Func<T> work);
}
