/*
 * Holds the observable state of a progress window that a worker updates and the user may cancel.
 * The worker calls UpdateProgress and SetStatus as it goes, then NotifyCompleted once it finishes.
 * The first completion wins and raises Completed on the caller's thread. The Cancel command marks
 * WasCancelled and cancels the source behind CancellationToken. Completion, cancellation and
 * disposal share _gate, so cancelling after disposal or completion does nothing.
 */
using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Protocol.Messages;

namespace Nordatra.WpfFoundation.ViewModels;

/// <summary>
/// 進捗ウィンドウの ViewModel。処理側（別スレッド可）が進捗と完了を知らせ、利用者の中止を
/// <see cref="CancellationToken"/> で処理側へ伝える。完了で <see cref="Completed"/> が発生し、ウィンドウが閉じる。
/// </summary>
public sealed partial class ProgressWindowViewModel : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private bool _disposed;

    public ProgressWindowViewModel()
    {
        // The token is read once here, so every caller receives the same token for the model's
        // whole lifetime.
        CancellationToken = _cts.Token;
    }

    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>処理中の段階（例: 「差分同期中: レース情報」）。</summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>最新の進捗の詳細。</summary>
    [ObservableProperty]
    private string _detailMessage = string.Empty;

    /// <summary>全体の進捗率 (0-100)。</summary>
    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _isCompleted;

    /// <summary>完了時の成否。</summary>
    [ObservableProperty]
    private bool _isSuccess;

    /// <summary>利用者が中止したか。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    private bool _wasCancelled;

    /// <summary>中止ボタンを押せるか。</summary>
    public bool CanCancel => !IsCompleted && !WasCancelled;

    /// <summary>中止で取り消されるトークン。処理側に渡す。</summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>処理が終わったとき（1回だけ、処理側のスレッドで）。</summary>
    public event EventHandler? Completed;

    /// <summary>進捗を反映する。</summary>
    public void UpdateProgress(ProgressUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        DetailMessage = update.Message;
        // Out-of-range input is clamped rather than rejected: 130 shows as 100 and -5 shows as 0.
        ProgressPercentage = Math.Clamp(update.Percentage, 0, 100);
    }

    /// <summary>処理中の段階を表示する。</summary>
    public void SetStatus(string message) => StatusMessage = message;

    /// <summary>処理の終了を知らせる。2回目以降は無視する。</summary>
    public void NotifyCompleted(bool success)
    {
        lock (_gate)
        {
            // A repeated call returns here, so the first call's success value stands and Completed
            // is raised only once.
            if (IsCompleted) return;
            IsSuccess = success;
            IsCompleted = true;
        }
        // Only success forces 100%, and a failure keeps the last reported percentage. Completed is
        // raised outside the lock, so handlers do not run while _gate is held.
        if (success) ProgressPercentage = 100;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>中止する（完了後・破棄後は何もしない）。</summary>
    [RelayCommand]
    private void Cancel()
    {
        lock (_gate)
        {
            // Checking _disposed keeps Cancel from touching a disposed source. CanCancel turns
            // false after completion or a first cancel, so a second press does nothing.
            if (_disposed || !CanCancel) return;
            WasCancelled = true;
            StatusMessage = "中止しています...";
            _cts.Cancel();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _cts.Dispose();
        }
    }
}
