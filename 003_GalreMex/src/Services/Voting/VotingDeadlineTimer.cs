/*
 * Runs a caller-supplied async callback once per second on a DispatcherTimer created in Start. A
 * guard flag makes overlapping ticks skip rather than queue, and callback exceptions are logged
 * instead of thrown. ShouldTriggerConfirmation is a separate pure check deciding when the
 * automatic confirmation should open.
 */
namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票締切タイマー（1 秒刻みの UI スレッドタイマー）。
    /// </summary>
    public sealed class VotingDeadlineTimer : IDisposable
    {
        /// <summary>Tick 間隔。</summary>
        private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

        private readonly Func<Task> _onTick;
        private System.Windows.Threading.DispatcherTimer? _timer;
        /// <summary>
        /// Set while a callback runs, so ticks arriving meanwhile return without calling it and at
        /// most one callback runs at a time.
        /// </summary>
        private bool _isTicking;
        private bool _disposed;

        /// <summary>タイマーが稼働中かどうか。</summary>
        public bool IsRunning => _timer is not null;

        /// <param name="onTick">
        /// 1 秒刻みの Tick で呼び出す非同期処理。
        /// 前回の処理が未完了の間の Tick はスキップされ、
        /// 例外は Log に記録される。
        /// </param>
        public VotingDeadlineTimer(Func<Task> onTick)
        {
            _onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
        }

        /// <summary>タイマーを開始する。破棄済みまたは稼働中の場合は何もしない。</summary>
        public void Start()
        {
            // A disposed or already running timer is left alone, so repeated Start calls never
            // attach a second handler.
            if (_disposed || _timer is not null)
            {
                return;
            }

            _timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TickInterval
            };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        /// <summary>タイマーを停止する。</summary>
        public void Stop()
        {
            if (_timer is null)
            {
                return;
            }

            _timer.Stop();
            // Detaching and dropping the timer makes IsRunning false. A callback already in flight
            // is not cancelled and still finishes.
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }

        /// <summary>
        /// DispatcherTimer.Tick ハンドラ。FireTick で非同期処理を起動する。
        /// 例外は FireTick 内で Log に記録する。
        /// </summary>
        private void OnTimerTick(object? sender, EventArgs e)
        {
            FireTick();
        }

        /// <summary>
        /// Tick ごとの非同期処理を起動し、完了まで重複実行を抑止する。
        /// 前回の処理が未完了のうちは今回の Tick をスキップする。
        /// async void は例外漏洩で WPF Dispatcher をクラッシュさせ得るため、
        /// 例外は捕捉して Log に記録する。
        /// </summary>
        private async void FireTick()
        {
            if (_isTicking)
            {
                return;
            }

            _isTicking = true;
            try
            {
                // Because of ConfigureAwait(false), the finally block that clears _isTicking may
                // run on a thread-pool thread rather than the UI thread.
                await _onTick().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[VotingDeadlineTimer] Tick 処理中に予期しない例外が発生しました");
            }
            finally
            {
                _isTicking = false;
            }
        }

        /// <summary>
        /// 投票確認の自動起動判定を行う（純粋ロジック）。
        /// 発走時刻の ConfirmationLeadTime 前から発走時刻までの間で、
        /// 他の条件をすべて満たす場合に true を返す。
        /// </summary>
        /// <param name="isGateAvailable">投票可能ゲートが有効か。</param>
        /// <param name="hasEnabledTickets">有効な買い目が 1 件以上あるか。</param>
        /// <param name="isRaceAlreadyVoted">そのレースが投票済みか。</param>
        /// <param name="isUnderMaintenance">メンテナンス中か。</param>
        /// <param name="raceStartTime">発走時刻（null は未取得）。</param>
        /// <param name="now">現在時刻。</param>
        /// <param name="alreadyTriggeredForThisRace">同レースで既に確認起動済みか。</param>
        public static bool ShouldTriggerConfirmation(
            bool isGateAvailable,
            bool hasEnabledTickets,
            bool isRaceAlreadyVoted,
            bool isUnderMaintenance,
            DateTime? raceStartTime,
            DateTime now,
            bool alreadyTriggeredForThisRace)
        {
            if (alreadyTriggeredForThisRace) return false;
            if (!isGateAvailable) return false;
            if (!hasEnabledTickets) return false;
            if (isRaceAlreadyVoted) return false;
            if (isUnderMaintenance) return false;
            if (raceStartTime is null) return false;

            // The window is half-open. With lead time L and a start at 15:40, it fires from 15:40
            // minus L up to but not at 15:40, and never once the start is reached.
            var triggerStart = raceStartTime.Value - Nordatra.Ipat.VotingDeadlineCalculator.ConfirmationLeadTime;
            return now >= triggerStart && now < raceStartTime.Value;
        }

        public void Dispose()
        {
            // After Dispose, Start does nothing, so the timer cannot be restarted.
            if (_disposed) return;
            Stop();
            _disposed = true;
        }
    }
}
