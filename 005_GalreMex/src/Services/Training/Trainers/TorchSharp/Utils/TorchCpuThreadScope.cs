/*
 * Coordinates changes to TorchSharp's process-wide CPU thread count. A scope with no count takes
 * the shared read lock and leaves the setting alone. A scope with a count takes the exclusive
 * write lock, saves the current count, applies the new one, and restores the old one on Dispose.
 * Locks are polled in 100 ms steps so a cancellation token is honoured while waiting.
 * ReaderWriterLockSlim locks belong to the thread that took them, so Dispose has to run on the
 * thread that called Enter.
 */
namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

internal sealed class TorchCpuThreadScope : IDisposable
{
    /// <summary>
    /// The lock is static because the thread count it guards is global to the process; recursion
    /// support lets the same thread enter a scope again while it already holds the lock.
    /// </summary>
    private static readonly ReaderWriterLockSlim Gate = new(LockRecursionPolicy.SupportsRecursion);
    /// <summary>
    /// A null value marks a read-lock scope, so Dispose uses it to choose which lock to release.
    /// </summary>
    private readonly int? _previousCount;
    private bool _disposed;

    private TorchCpuThreadScope(int? previousCount)
    {
        _previousCount = previousCount;
    }

    public static TorchCpuThreadScope Enter(
        int? count = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any lock is taken, so invalid input never leaves a lock held.
        TrainerThreadSettings.Validate(count);
        cancellationToken.ThrowIfCancellationRequested();

        if (count is null)
        {
            while (!Gate.TryEnterReadLock(100))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // If cancellation is seen after the read lock was taken, the catch releases the
                // lock before rethrowing.
                return new TorchCpuThreadScope(null);
            }
            catch
            {
                Gate.ExitReadLock();
                throw;
            }
        }

        while (!Gate.TryEnterWriteLock(100))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        int? previousCount = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The current count is saved before the change so Dispose can put it back.
            previousCount = global::TorchSharp.torch.get_num_threads();
            global::TorchSharp.torch.set_num_threads(count.Value);
            return new TorchCpuThreadScope(previousCount);
        }
        catch
        {
            try
            {
                // A null previousCount here means get_num_threads itself failed, so there is
                // nothing to restore before the write lock is released.
                if (previousCount is not null)
                {
                    global::TorchSharp.torch.set_num_threads(previousCount.Value);
                }
            }
            finally
            {
                Gate.ExitWriteLock();
            }

            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first so that a second Dispose returns early instead of releasing the
        // lock twice.
        _disposed = true;

        if (_previousCount is null)
        {
            Gate.ExitReadLock();
            return;
        }

        try
        {
            // The finally makes sure the write lock is released even if restoring the count
            // throws.
            global::TorchSharp.torch.set_num_threads(_previousCount.Value);
        }
        finally
        {
            Gate.ExitWriteLock();
        }
    }
}
