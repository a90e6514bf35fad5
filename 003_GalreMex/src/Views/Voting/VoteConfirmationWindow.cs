/*
 * Shows a vote for confirmation. A one-second DispatcherTimer calls the view model's Tick, and the
 * window closes when the view model raises RequestClose. Closing is refused while the view model
 * is submitting. On load the window is moved into the work area, sounds a notice, flashes the
 * taskbar when not in front, and sends arrow, page, Home and End keys to the ticket list's inner
 * ScrollViewer. If a result link cannot be opened, a warning dialog is shown and the countdown
 * pauses until it closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Nordatra.WpfFoundation.Helpers;
using GalreMex.ViewModels.Voting;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Views.Voting {
    /// <summary>
    /// 投票確認ウィンドウ: 投票内容を表示し、半自動・全自動時のみ制限時間付きで表示する (当日はそれに加えて発走時刻でも自動で閉じる)。
    /// </summary>
    public partial class VoteConfirmationWindow : Wpf.Ui.Controls.FluentWindow {
        private readonly VoteConfirmationViewModel _viewModel;
        /// <summary>
        /// Started in the constructor, stopped in OnClosed, and paused while the link-failure
        /// dialog is shown.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;
        private ScrollViewer? _ticketListScrollViewer;
        /// <summary>
        /// Set in OnClosed so that NotifyLinkFailure does not restart the timer for a window that
        /// has already closed.
        /// </summary>
        private bool _closed;

        public VoteConfirmationWindow(VoteConfirmationViewModel viewModel) {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            _viewModel.RequestClose += OnRequestClose;
            _countdownTimer = new DispatcherTimer() {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Each tick only calls the view model's Tick method.
            _countdownTimer.Tick += (_, _) => _viewModel.Tick();
            _countdownTimer.Start();
            Closing += OnClosing;
            Closed += OnClosed;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            // モニター作業領域内へ戻す
            ClampIntoWorkArea();
            WindowAttentionHelper.PlayNotificationSound();
            WindowAttentionHelper.FlashTaskbarIfInactive(this);
            // 確認一覧内部の ScrollViewer を取得し、キー操作を一覧のスクロールに割り当てる
            ((FrameworkElement)TicketListItemsControl).ApplyTemplate();
            _ticketListScrollViewer = ((FrameworkTemplate)((Control)TicketListItemsControl).Template)
                .FindName("PART_ScrollViewer", (FrameworkElement)TicketListItemsControl) as ScrollViewer;
            ((UIElement)TicketListItemsControl).PreviewKeyDown += OnTicketListPreviewKeyDown;
        }

        private void ClampIntoWorkArea() {
            WindowPlacementHelper.ClampIntoWorkArea(this);
        }

        /// <summary>
        /// 上下・PageUp/PageDown・Home/End のキー操作を、<strong>確認一覧内部</strong>のスクロールに使う。
        /// </summary>
        private void OnTicketListPreviewKeyDown(object sender, KeyEventArgs e) {
            // Without the inner ScrollViewer, keys are left unhandled and get their normal
            // behaviour.
            if (_ticketListScrollViewer == null) {
                return;
            }
            switch (e.Key) {
            case Key.Down:
                _ticketListScrollViewer.LineDown();
                break;
            case Key.Up:
                _ticketListScrollViewer.LineUp();
                break;
            case Key.PageDown:
                _ticketListScrollViewer.PageDown();
                break;
            case Key.PageUp:
                _ticketListScrollViewer.PageUp();
                break;
            case Key.Home:
                _ticketListScrollViewer.ScrollToHome();
                break;
            case Key.End:
                _ticketListScrollViewer.ScrollToEnd();
                break;
            // Any other key returns without setting Handled, so keys such as Enter and Tab keep
            // their normal behaviour.
            default:
                return;
            }
            // Marking the key handled keeps the list and its items from also acting on a key that
            // has already scrolled.
            e.Handled = true;
        }

        /// <summary>
        /// 結果確認リンクを開く。解決の委譲 → 開けない場合は警告ダイアログ + クリップボードへ退避、の契約は
        /// <see cref="BrowserLinkLauncher"/> に集約している。
        /// </summary>
        private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            // Marking the event handled first stops it from travelling further up the tree.
            e.Handled = true;
            // A null result means the link was opened; otherwise the returned text explains the
            // failure.
            string? failureMessage = BrowserLinkLauncher.Default.Open(e.Uri.AbsoluteUri, "購入状況をご確認ください。");
            if (failureMessage != null) {
                NotifyLinkFailure(failureMessage);
            }
        }

        /// <summary>リンクの起動を試み、開けない場合は URL をクリップボードへ退避する (契約と実装は BrowserLinkLauncher)。</summary>
        internal static string? TryOpenLink(string uri, Func<string, bool> open, Func<string, bool> copyToClipboard) {
            // Uses the given open and copy delegates instead of BrowserLinkLauncher.Default, with
            // the same fallback text as the hyperlink handler.
            return new BrowserLinkLauncher(open, copyToClipboard).Open(uri, "購入状況をご確認ください。");
        }

        /// <summary>リンクを開けなかったことを警告ダイアログで知らせる (表示中はカウントダウンを止める)。</summary>
        private void NotifyLinkFailure(string failureMessage) {
            // DispatcherTimer ticks still run while a modal dialog is open, so without this the
            // countdown would keep running behind the warning dialog.
            _countdownTimer.Stop();
            try {
                DialogService.ShowMessage(
                    this,
                    failureMessage,
                    "IPAT サイトを開けませんでした",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            } finally {
                // ウィンドウが閉じていなければカウントダウンを再開する
                if (!_closed) {
                    _countdownTimer.Start();
                }
            }
        }

        /// <summary>失敗時の案内と警告ダイアログの共通文言。</summary>
        internal static string BuildLinkFailureMessage(string uri, bool copiedToClipboard) {
            // Uses the same fallback text as the hyperlink path, so both produce the same wording.
            return BrowserLinkLauncher.BuildFailureMessage(uri, copiedToClipboard, "購入状況をご確認ください。");
        }

        private void OnRequestClose(object? sender, System.EventArgs e) {
            Close();
        }

        private void OnClosing(object? sender, CancelEventArgs e) {
            // While a vote is being submitted, every close request is cancelled, whether it comes
            // from RequestClose or from the title bar. The view model is told about the close only
            // once it is allowed to happen.
            if (_viewModel.IsSubmitting) {
                e.Cancel = true;
                return;
            }
            _viewModel.NotifyWindowClosing();
        }

        private void OnClosed(object? sender, System.EventArgs e) {
            // The flag is set before anything else, so a link-failure dialog still finishing
            // cannot restart the timer.
            _closed = true;
            _countdownTimer.Stop();
            _viewModel.RequestClose -= OnRequestClose;
            ((UIElement)TicketListItemsControl).PreviewKeyDown -= OnTicketListPreviewKeyDown;
        }
    }
}
