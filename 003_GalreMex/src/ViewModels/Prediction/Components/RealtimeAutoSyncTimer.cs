/*
 * Runs an async callback on a fixed interval in minutes through a WPF DispatcherTimer, and drops a
 * tick that arrives while the previous one is still running instead of queuing it. Start builds
 * the timer, hooks OnTimerTick and can fire one tick at once. Stop unhooks the timer and discards
 * it, so IsRunning only reflects whether a timer object exists. Every tick, timed or immediate,
 * goes through FireTick, which awaits the callback and logs anything it throws. ShouldSync is a
 * separate stateless check that callers run inside their callback.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Serilog;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// リアルタイム更新の自動同期タイマーを制御するユーティリティクラス
/// </summary>
/// <remarks>
/// 予測ワークスペース表示中の周期的なリアルタイム更新を <see cref="DispatcherTimer"/> で制御します。
/// 
/// Tick 中に次の Tick が発火しても多重起動しないよう、<see cref="FireTick"/> 内で処理中フラグによる
/// ガードを行います。
/// </remarks>
public sealed class RealtimeAutoSyncTimer : IDisposable
{
    private readonly Func<Task> _onTick;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Stays true for the whole awaited callback. With a 1-minute interval and a 90-second
    /// callback, the tick at 60 s is skipped and the tick at 120 s runs.
    /// </summary>
    private bool _isTicking;
    private bool _disposed;

    /// <summary>
    /// 現在の自動同期間隔（分）
    /// </summary>
    public int IntervalMinutes { get; private set; }

    /// <summary>
    /// タイマーが現在動作中かどうか
    /// </summary>
    public bool IsRunning => _timer is not null;

    /// <summary>
    /// RealtimeAutoSyncTimer の新しいインスタンスを初期化します
    /// </summary>
    /// <param name="onTick">Tick 時に実行する処理</param>
    /// <param name="intervalMinutes">同期間隔（分）。設定値の 1～30 に丸めます</param>
    public RealtimeAutoSyncTimer(Func<Task> onTick, int intervalMinutes)
    {
        _onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
        IntervalMinutes = PredictionSettings.ClampIntervalMinutes(intervalMinutes);
    }

    /// <summary>
    /// タイマーを開始します（既に動作中の場合は何もしません）
    /// </summary>
    /// <param name="fireImmediately">開始直後に Tick を1回実行するか。既定値は true。</param>
    public void Start(bool fireImmediately = true)
    {
        // A disposed instance never restarts. A second Start while the timer is running keeps the
        // existing timer and does not fire another tick.
        if (_disposed || _timer is not null)
        {
            return;
        }

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(IntervalMinutes),
        };
        _timer.Tick += OnTimerTick;
        _timer.Start();

        if (fireImmediately)
        {
            // The immediate tick runs synchronously up to the callback's first await, so Start
            // returns while that first run may still be in progress.
            FireTick();
        }
    }

    /// <summary>
    /// タイマーを停止します（動作中でない場合は何もしません）
    /// </summary>
    public void Stop()
    {
        if (_timer is null)
        {
            return;
        }

        _timer.Stop();
        // Unhooking the handler and clearing the reference lets a later Start build a fresh timer.
        // A tick already inside FireTick is not interrupted.
        _timer.Tick -= OnTimerTick;
        _timer = null;
    }

    /// <summary>
    /// 自動同期間隔を変更します（動作中の場合は新しい間隔でタイマーを再起動します）
    /// </summary>
    /// <param name="intervalMinutes">新しい同期間隔（分）。設定値の 1～30 に丸めます</param>
    public void UpdateInterval(int intervalMinutes)
    {
        // When the timer is stopped, only the stored value changes, and the next Start uses it.
        IntervalMinutes = PredictionSettings.ClampIntervalMinutes(intervalMinutes);

        if (_timer is not null)
        {
            // 動作中なら Interval を再セットして再スタートします
            _timer.Stop();
            // Stopping before reassigning the interval makes the next tick come a full new
            // interval after this call.
            _timer.Interval = TimeSpan.FromMinutes(IntervalMinutes);
            _timer.Start();
        }
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        FireTick();
    }

    /// <summary>
    /// This is async void so the timer handler can start it without awaiting. Callback exceptions
    /// are caught here so they never reach the dispatcher.
    /// </summary>
    private async void FireTick()
    {
        if (_isTicking)
        {
            // 前回の Tick がまだ動作中の場合はスキップします (重複実行防止)
            return;
        }

        _isTicking = true;
        try
        {
            await _onTick().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[RealtimeAutoSyncTimer] Tick 処理中に予期しない例外が発生しました");
        }
        finally
        {
            _isTicking = false;
        }
    }

    /// <summary>
    /// 自動同期の実行可否を判定します（純粋関数・テスト容易化のため静的ヘルパーとして公開）
    /// </summary>
    /// <param name="autoSyncEnabled">同期有効フラグ</param>
    /// <param name="isUnderMaintenance">サーバーメンテナンス中フラグ</param>
    /// <param name="targetRaceCount">対象レース数</param>
    /// <param name="isBusy">処理実行中フラグ（<c>CanExecute</c> の反転値）</param>
    /// <param name="lastSyncCompletedAtUtc">最終同期完了時刻（UTC）または未実施なら null</param>
    /// <param name="nowUtc">現在時刻（UTC）</param>
    /// <param name="debounceWindow">デバウンス期間</param>
    /// <returns>自動同期を実行すべきなら true</returns>
    public static bool ShouldSync(
        bool autoSyncEnabled,
        bool isUnderMaintenance,
        int targetRaceCount,
        bool isBusy,
        DateTime? lastSyncCompletedAtUtc,
        DateTime nowUtc,
        TimeSpan debounceWindow)
    {
        // 同期無効
        if (!autoSyncEnabled)
        {
            return false;
        }

        // メンテナンス中は同期をスキップします
        if (isUnderMaintenance)
        {
            return false;
        }

        // 対象レースがない場合は実行不要
        if (targetRaceCount <= 0)
        {
            return false;
        }

        // 他処理（予測実行等）が実行中の場合はスキップします
        if (isBusy)
        {
            return false;
        }

        // デバウンス期間内は直前の同期と重複したとみなしてスキップします
        if (lastSyncCompletedAtUtc.HasValue && (nowUtc - lastSyncCompletedAtUtc.Value) < debounceWindow)
        {
            // Say the last sync completed at 12:00:00 and the window is 50 s. At 12:00:40 the gap
            // is 40 s, which is less than 50 s, so this returns false. At 12:00:50 the gap equals
            // the window, so the method returns true. A null completion time never blocks.
            return false;
        }

        return true;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop runs before the flag is set. After that, Start does nothing and repeated Dispose
        // calls return early.
        Stop();
        _disposed = true;
    }
}
