/*
 * A non-blocking, single-slot gate that lets at most one prediction run at a time. TryAcquireAsync
 * either returns a releaser at once or returns null if the slot is already held. Disposing the
 * releaser frees the slot and raises Released.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalreMex.Services.Prediction;

public sealed class PredictionExecutionGate
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// This is a point-in-time reading and can change right after it is read.
    /// </summary>
    public bool IsBusy => _semaphore.CurrentCount == 0;

    public event EventHandler? Released;

    public Task<IDisposable?> TryAcquireAsync()
    {
        // Wait(0) does not block; a held slot yields null instead of queueing.
        if (!_semaphore.Wait(0))
        {
            return Task.FromResult<IDisposable?>(null);
        }

        return Task.FromResult<IDisposable?>(new Releaser(this));
    }

    private void OnReleased()
    {
        Released?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Releaser : IDisposable
    {
        private PredictionExecutionGate? _gate;

        public Releaser(PredictionExecutionGate gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Swapping the field to null ensures that only the first Dispose, even under
            // concurrent calls, releases the semaphore, whose maximum count is one.
            var gate = Interlocked.Exchange(ref _gate, null);
            if (gate is null)
            {
                return;
            }

            gate._semaphore.Release();
            // Released fires after the slot is freed, so a handler can acquire it again.
            gate.OnReleased();
        }
    }
}
