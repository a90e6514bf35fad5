/*
 * Provides the manual-vote dialog. The window gives its BetSlipViewModel three confirmation
 * callbacks; each shows a Yes/No dialog owned by this window and returns true only for Yes. When
 * the window is activated again it asks the view model to recheck scratched entries. On close it
 * removes the callbacks and its own handlers. Typed and pasted input in the amount box is filtered
 * to digits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Nordatra.WpfFoundation.Helpers;
using GalreMex.Services.Voting;
using GalreMex.ViewModels.Voting;
using GalreMex.Views.Shared;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Views.Voting {
    /// <summary>
    /// 手動投票: 買い目プレビューと実行を行うダイアログ。
    /// </summary>
    public partial class BetSlipWindow : Wpf.Ui.Controls.FluentWindow {
        /// <summary>
        /// The text shown through ConfirmDuplicate, used when manual voting is started while
        /// automatic voting is running.
        /// </summary>
        internal const string DuplicateConfirmationMessage =
            "自動投票が稼働中です。自動投票の買い目と重複する可能性があります (重複投票について本アプリは責任を負いません)。\n\n" +
            "また、ここから投票すると、投票した<すべてのレース>が自動投票の対象から外れます (それらのレースの自動投票は行われません)。";

        internal const string DisclaimerMessage =
            "IPAT 投票機能について、以下をご確認のうえ同意してください。\n\n" +
            "・投票の成否は保証されません。通信や外部要因により投票結果が不明となる場合があります。\n" +
            "・投票結果は必ずご自身でIPATサイト等でご確認ください。\n" +
            "・投票操作は自己責任で行ってください。JRAの利用規約・免責事項に同意したものとみなします。\n\n" +
            "この確認はアプリを起動してから1回だけです (半自動・全自動を有効にした際の同意でも代替されます)。";

        private readonly BetSlipViewModel _viewModel;

        public BetSlipWindow(BetSlipViewModel viewModel) {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;
            // These delegates point into this window, so OnClosed sets them back to null and the
            // view model cannot open dialogs for a closed window.
            _viewModel.ConfirmReallocation = message =>
                DialogService.ShowMessage(this, message, "買い目の金額", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            _viewModel.ConfirmDisclaimer = () =>
                DialogService.ShowMessage(this, DisclaimerMessage, "手動投票の実行", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            _viewModel.ConfirmDuplicate = () =>
                DialogService.ShowMessage(this, DuplicateConfirmationMessage, "手動投票の実行 (自動投票 稼働中)", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            Closed += OnClosed;
            Loaded += OnLoaded;
            Activated += OnActivated;
        }

        /// <summary>
        /// The window is first moved inside the monitor's work area, then focus goes to the total
        /// amount box so typing can start at once.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {
            WindowPlacementHelper.ClampIntoWorkArea(this);
            TotalAmountTextBox.Focus();
        }

        private void OnActivated(object? sender, System.EventArgs e) {
            // 開いている間の取消をプレビューへ反映するため、ウィンドウへ戻ったタイミングで見直す
            _viewModel.RefreshScratchedOnActivated();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// All three callbacks are cleared, and this window's own Closed, Loaded and Activated
        /// handlers are removed.
        /// </summary>
        private void OnClosed(object? sender, System.EventArgs e) {
            _viewModel.ConfirmReallocation = null;
            _viewModel.ConfirmDisclaimer = null;
            _viewModel.ConfirmDuplicate = null;
            Closed -= OnClosed;
            Loaded -= OnLoaded;
            Activated -= OnActivated;
        }

        /// <summary>
        /// Typed text and pasted text are both passed to DigitOnlyTextInput, so neither path can
        /// bring non-digit text into the amount.
        /// </summary>
        private void OnAmountPreviewTextInput(object sender, TextCompositionEventArgs e) {
            DigitOnlyTextInput.OnPreviewTextInput(sender, e);
        }

        private void OnAmountPasting(object sender, DataObjectPastingEventArgs e) {
            DigitOnlyTextInput.OnPasting(sender, e);
        }
    }
}
