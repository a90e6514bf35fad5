/*
 * Coordinates vote confirmation dialogs in two independent slots, manual and automatic, each
 * tracked by its own flag. TryShow claims a slot, then opens a modal window or the test hook. Its
 * finally block frees the slot, clears manual state and raises FlowCompleted. A manual request
 * needs both slots free, while an automatic one only needs its own slot. So an automatic dialog
 * can open over a manual one, and it is then offset from the stored manual window. Separately,
 * ReserveManualRaces keeps per-race reference counts so races can be marked as manual before any
 * dialog opens.
 */
using System.Windows;
using Nordatra.WpfFoundation.Helpers;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票確認ダイアログの表示を調停する 2 スロット排他プレゼンター。
    /// <para>
    /// 手動投票の確認と自動投票の確認は起動源が独立しており同時に開き得るため、
    /// 手動枠・自動枠を分けて表示状態を管理する。同じ枠の重複要求は表示せず、
    /// 手動投票の確認の表示中に届いた自動投票の確認は、手動ウィンドウからずらした位置に出す。
    /// </para>
    /// </summary>
    public sealed class VoteConfirmationPresenter
    {
        private readonly IWindowFactory _windowFactory;
        private bool _isManualShowing;
        private bool _isAutomaticShowing;
        /// <summary>
        /// Set only while a manual window created by the factory is open. The test hook path leaves
        /// it null, so no offset is applied there.
        /// </summary>
        private Window? _manualWindow;
        /// <summary>
        /// Race IDs of the manual dialog currently open. TryShow fills it and its finally block
        /// clears it, and it is only consulted while _isManualShowing is true.
        /// </summary>
        private readonly HashSet<string> _manualRaceIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-race reference counts from ReserveManualRaces, so overlapping reservations of one
        /// race stay in effect until every handle is disposed.
        /// </summary>
        private readonly Dictionary<string, int> _reservedManualRaceCounts = new(StringComparer.Ordinal);

        /// <summary>自動投票確認ウィンドウを手動投票確認ウィンドウからずらす量。</summary>
        private const double StackedWindowOffset = 56;

        public VoteConfirmationPresenter(IWindowFactory windowFactory)
        {
            _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        }

        /// <summary>手動投票の確認が表示中か。</summary>
        public bool IsManualShowing => _isManualShowing;

        /// <summary>自動投票の確認が表示中か。</summary>
        public bool IsAutomaticShowing => _isAutomaticShowing;

        /// <summary>
        /// 手動・自動いずれの確認も表示中でなく、新しい手動投票確認を開始できるか。
        /// </summary>
        public bool CanShowManual => !_isManualShowing && !_isAutomaticShowing;

        /// <summary>指定したレースが手動投票の対象として処理中か。</summary>
        /// <remarks>
        /// 表示中の手動投票確認の対象レースと、<see cref="ReserveManualRaces"/> で
        /// 予約中のレースを対象とする。
        /// </remarks>
        public bool IsManualVotingRace(string raceId)
        {
            // A race counts as manual while it belongs to the open manual dialog, or while any
            // reservation for it is outstanding even with no dialog shown.
            return (_isManualShowing && _manualRaceIds.Contains(raceId))
                || _reservedManualRaceCounts.ContainsKey(raceId);
        }

        /// <summary>
        /// 手動投票の対象レースを予約する。戻り値を破棄すると予約を解除する。
        /// </summary>
        public IDisposable ReserveManualRaces(IEnumerable<string> raceIds)
        {
            if (raceIds == null) throw new ArgumentNullException(nameof(raceIds));

            // Null or empty IDs are dropped and duplicates collapsed, so reserving "A", "A", ""
            // adds one count for "A" only. The returned handle releases this same filtered list,
            // so it decrements exactly what was incremented.
            var uniqueRaceIds = raceIds
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            foreach (var raceId in uniqueRaceIds)
            {
                // Example: two reservations of race A give a count of 2. Disposing one leaves 1,
                // and A still reads as manual.
                _reservedManualRaceCounts[raceId] =
                    _reservedManualRaceCounts.TryGetValue(raceId, out var count)
                        ? count + 1
                        : 1;
            }

            return new ManualRaceReservation(this, uniqueRaceIds);
        }

        private void ReleaseManualRaces(IReadOnlyList<string> raceIds)
        {
            foreach (var raceId in raceIds)
            {
                // An ID with no entry is skipped. A count of 1 or less removes the key so
                // ContainsKey turns false; otherwise the count is decremented.
                if (!_reservedManualRaceCounts.TryGetValue(raceId, out var count)) continue;
                if (count <= 1)
                {
                    _reservedManualRaceCounts.Remove(raceId);
                }
                else
                {
                    _reservedManualRaceCounts[raceId] = count - 1;
                }
            }
        }

        /// <summary>
        /// テスト用ダイアログフック。非 null の場合、ウィンドウを開く代わりに
        /// これを呼ぶ。表示状態の管理と完了通知は通常の表示経路と同じく行う。
        /// </summary>
        internal Action<GalreMex.ViewModels.Voting.VoteConfirmationViewModel>? DialogHook { get; set; }

        /// <summary>
        /// テスト専用: 手動枠の表示中フラグと対象レースを直接設定する。
        /// </summary>
        internal void SetManualShowingForTest(bool isShowing, params string[] raceIds)
        {
            _isManualShowing = isShowing;
            _manualRaceIds.Clear();
            if (isShowing)
            {
                _manualRaceIds.UnionWith(raceIds);
            }
        }

        /// <summary>
        /// テスト専用: 自動枠の表示中フラグを直接設定する。
        /// </summary>
        internal void SetAutomaticShowingForTest(bool isShowing)
        {
            _isAutomaticShowing = isShowing;
        }

        /// <summary>
        /// 投票確認の完了通知。
        /// TryShow が確認を表示して閉じた直後（<see cref="DialogHook"/> 経由を含む）に発火する。
        /// TryShow が false を返した場合は発火しない。
        /// </summary>
        public event EventHandler? FlowCompleted;

        /// <summary>
        /// 投票確認を表示する。表示した場合は true、同じ枠（手動は両枠）が表示中のため
        /// 表示しなかった場合は状態を変えずに false を返す。
        /// </summary>
        public bool TryShow(GalreMex.ViewModels.Voting.VoteConfirmationViewModel vm)
        {
            if (vm is null)
            {
                throw new ArgumentNullException(nameof(vm));
            }

            var isManual = vm.IsManualVoting;
            // A manual request requires that neither slot is busy, while an automatic request
            // checks only its own slot. A refused request returns before any state change and
            // raises no FlowCompleted.
            if (isManual ? !CanShowManual : _isAutomaticShowing)
            {
                return false;
            }

            // The slot is marked busy before the dialog opens, so a request arriving while the
            // dialog is up sees it as occupied.
            SetShowing(isManual, true);
            if (isManual)
            {
                // 表示中の手動投票の対象レースとして記録する。
                _manualRaceIds.UnionWith(vm.RaceIds);
            }

            try
            {
                if (DialogHook != null)
                {
                    DialogHook(vm);
                }
                else
                {
                    var window = _windowFactory.CreateVoteConfirmationWindow(vm);
                    OwnerWindowResolver.SetShellOwner(window);
                    if (isManual)
                    {
                        // 後続の自動投票確認の配置基準として保持する。
                        _manualWindow = window;
                    }
                    else if (_manualWindow is not null)
                    {
                        // 手動投票の確認が出ている間に届いた自動投票の確認は、
                        // 手動ウィンドウからずらした位置に出す。
                        var manualBounds = new Rect(_manualWindow.Left, _manualWindow.Top, _manualWindow.ActualWidth, _manualWindow.ActualHeight);
                        // Bounds come from the live manual window, and the work area is that of
                        // the monitor holding it. When no monitor is found, the primary display's
                        // work area is used.
                        var workArea = MonitorHelper.GetMonitorFromWindow(_manualWindow)?.WorkArea
                            ?? SystemParameters.WorkArea;
                        var stacked = ComputeStackedPosition(manualBounds, workArea);
                        window.WindowStartupLocation = WindowStartupLocation.Manual;
                        window.Left = stacked.X;
                        window.Top = stacked.Y;
                    }

                    // ShowDialog blocks until the window closes, so the finally block runs after
                    // the user finishes, or at once if creating or showing throws.
                    window.ShowDialog();
                }
            }
            finally
            {
                // 結果にかかわらず、対象枠の表示状態を確実に戻す。
                SetShowing(isManual, false);
                if (isManual)
                {
                    _manualRaceIds.Clear();
                    _manualWindow = null;
                }

                // Raised from finally, so it also fires when the hook or window throws, and that
                // exception still propagates afterwards.
                NotifyFlowCompleted();
            }

            return true;
        }

        /// <summary>
        /// 自動確認ウィンドウのずらし位置の計算。
        /// 手動ウィンドウから右下へ <see cref="StackedWindowOffset"/> ずらし、
        /// 右端が作業領域を超える場合は左へ、下端が超える場合は上へ逆方向にずらす。
        /// </summary>
        internal static Point ComputeStackedPosition(Rect manualBounds, Rect workArea)
        {
            // The edge test uses the manual window's own width and height. Example: Left 1500,
            // width 400, work area right 1920 gives 1556 + 400 = 1956 > 1920, so left becomes
            // 1444. The vertical axis is handled the same way, independently.
            var left = manualBounds.Left + StackedWindowOffset;
            if (left + manualBounds.Width > workArea.Right)
            {
                left = manualBounds.Left - StackedWindowOffset;
            }

            var top = manualBounds.Top + StackedWindowOffset;
            if (top + manualBounds.Height > workArea.Bottom)
            {
                top = manualBounds.Top - StackedWindowOffset;
            }

            return new Point(left, top);
        }

        private void SetShowing(bool isManual, bool isShowing)
        {
            if (isManual)
            {
                _isManualShowing = isShowing;
            }
            else
            {
                _isAutomaticShowing = isShowing;
            }
        }

        /// <summary>
        /// <see cref="FlowCompleted"/> を通知する。
        /// 購読側の例外で呼び出し元が落ちないよう、捕捉して記録する。
        /// </summary>
        private void NotifyFlowCompleted()
        {
            try
            {
                FlowCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "投票確認の完了通知の処理中にエラーが発生しました");
            }
        }

        private sealed class ManualRaceReservation : IDisposable
        {
            /// <summary>
            /// Nulled on the first Dispose, so later calls release nothing and counts are never
            /// decremented twice.
            /// </summary>
            private VoteConfirmationPresenter? _owner;
            private readonly IReadOnlyList<string> _raceIds;

            public ManualRaceReservation(VoteConfirmationPresenter owner, IReadOnlyList<string> raceIds)
            {
                _owner = owner;
                _raceIds = raceIds;
            }

            public void Dispose()
            {
                _owner?.ReleaseManualRaces(_raceIds);
                _owner = null;
            }
        }
    }
}
