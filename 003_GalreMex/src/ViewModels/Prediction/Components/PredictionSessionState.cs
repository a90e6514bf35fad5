/*
 * Holds one prediction session's cancellation source plus bindable run-enable and status values.
 * ResetCancellationToken cancels the old source and starts a new one. Cancel only signals the
 * source, DisposeToken drops it without cancelling, and DisposeFinal cancels and drops it.
 */
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予測画面のセッション状態（キャンセル・二重起動防止・ステータス表示）。
/// </summary>
public sealed partial class PredictionSessionState : ObservableObject
{
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    public partial bool CanExecute { get; set; } = true;

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Before any reset, or after disposal, callers get CancellationToken.None, which never
    /// cancels.
    /// </summary>
    public CancellationToken Token => _cts?.Token ?? CancellationToken.None;

    public void ResetCancellationToken()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
    }

    public void Cancel() => _cts?.Cancel();

    public void DisposeToken()
    {
        _cts?.Dispose();
        _cts = null;
    }

    public void DisposeFinal()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
