/*
 * Drives workspace activation: race loading runs at most once while it is pending or has
 * succeeded, then periodic sync and notifications start. Follow-up auto-predictions run only if
 * the session can execute. A failed or unsuccessful load clears the cached task so the next
 * activation retries. Dispose stops sync and notifications once.
 */
using System;
using System.Threading.Tasks;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予測ワークスペースの起動（開催日読込 → 同期 → 通知 → 追従予測）。
/// </summary>
public sealed class PredictionWorkspaceLifecycle : IDisposable
{
    private readonly Func<Task> _loadRaces;
    private readonly Func<bool> _loadSucceeded;
    private readonly RealtimeSyncCoordinator _sync;
    private readonly PredictionNotificationCoordinator _notifications;
    private readonly PredictionFollowUpCoordinator _followUp;
    private readonly PredictionSessionState _session;
    private Task? _initialization;
    private bool _disposed;

    public PredictionWorkspaceLifecycle(
        Func<Task> loadRaces,
        Func<bool> loadSucceeded,
        RealtimeSyncCoordinator sync,
        PredictionNotificationCoordinator notifications,
        PredictionFollowUpCoordinator followUp,
        PredictionSessionState session)
    {
        _loadRaces = loadRaces;
        _loadSucceeded = loadSucceeded;
        _sync = sync;
        _notifications = notifications;
        _followUp = followUp;
        _session = session;
    }

    /// <summary>
    /// 画面表示時の起動。開催日を一度だけ読み込み、その後バックグラウンド協調を始動する。
    /// </summary>
    public async Task ActivateAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Concurrent or repeated activations share the same load task instead of loading again.
        _initialization ??= _loadRaces();

        try
        {
            await _initialization;
        }
        catch
        {
            // 次回表示時に再試行できるよう、初期化 task のみを破棄する。
            _initialization = null;
            throw;
        }

        if (!_loadSucceeded())
        {
            // The load finished without error but reported failure, so the task is dropped for a
            // retry next time; the rest of startup still runs.
            _initialization = null;
        }

        // Disposal may have happened during the await; checking again avoids starting sync on
        // disposed coordinators.
        if (_disposed)
        {
            return;
        }

        _sync.StartPeriodicSync();
        await _notifications.EnsureStartedAsync();

        if (_disposed || !_session.CanExecute)
        {
            return;
        }

        _followUp.RefreshAvailabilityAndRunFollowUpAutoPredictions();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _sync.Dispose();
        _notifications.Dispose();
    }
}
