/*
 * Hosts the auto-voting tab. The view finds its AutoVotingTabViewModel either in the DataContext
 * itself or through MainWindowViewModel. It hooks the view model's dialog-request events on Loaded
 * and unhooks them on Unloaded, and answers each request by calling back the matching confirm or
 * cancel method. Notices that voting mode has ended go through DeferredVotingNotificationQueue, so
 * they wait until any modal dialog on the thread has closed. The change-model button opens a
 * picker on the tab's own model selector, which is separate from the one on the prediction page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using GalreMex.ViewModels;
using GalreMex.Views.Shared;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Voting;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Voting;
using Nordatra.WpfFoundation.Services;
using Serilog;

namespace GalreMex.Views.Voting {
    public partial class AutoVotingView : UserControl {
        /// <summary>
        /// The view model whose events are currently hooked. It is kept so that Unloaded, or a
        /// later Loaded, detaches from that same instance even if the DataContext has changed
        /// since.
        /// </summary>
        private AutoVotingTabViewModel? _subscribedViewModel;

        /// <summary>投票モード終了の案内。モーダルダイアログ（投票確認など）の表示中は溜め、閉じた後にまとめて出す。</summary>
        private readonly DeferredVotingNotificationQueue _terminationNotices;

        public AutoVotingView() {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The queue counts as blocked while ComponentDispatcher.IsThreadModal is true. It
            // schedules its flush through Dispatcher.BeginInvoke and shows the combined text
            // through DialogService, with this view's window as owner.
            _terminationNotices = new DeferredVotingNotificationQueue(
                () => ComponentDispatcher.IsThreadModal,
                action => Dispatcher.BeginInvoke(action),
                message => DialogService.ShowMessage(Window.GetWindow(this), message, "投票モードの終了", MessageBoxButton.OK, MessageBoxImage.Information));
            // LeaveThreadModal fires when a modal dialog on this thread closes; the queue then
            // schedules the display of any notices it held.
            ComponentDispatcher.LeaveThreadModal += (_, _) => _terminationNotices.OnThreadModalEnded();
        }

        private void OnChangeModelRequested(object sender, RoutedEventArgs e) {
            var vm = GetViewModel();
            // Without a view model or its WindowFactory the picker cannot be built, so the click
            // does nothing.
            if (vm?.WindowFactory == null) {
                return;
            }

            // 買い目の算出で解決するのはこのタブ独自のモデル (Workspace.ModelSelector)
            // なので、Picker にも同じインスタンスを渡す
            var workspace = vm.Workspace;
            PredictionModelSelector model = workspace.ModelSelector;
            var picked = ModelPickerLauncher.Pick(
                this,
                vm.WindowFactory,
                title: "投票モデルを選択",
                description: "自動投票の買い目を作るモデルです。予測ページの選択とは独立しています。",
                models: model.SavedModels,
                currentSelection: model.SelectedModel,
                reloadModels: workspace.GetAllSavedModels,
                refreshHost: workspace.RefreshModelList);
            // When ResolveApplicable returns null, the current selection is left as it was.
            SavedModelInfo? applied = ModelPickerLauncher.ResolveApplicable(this, model.SavedModels, picked);
            if (applied != null) {
                model.SelectedModel = applied;
            }
        }

        /// <summary>
        /// Any DataContext other than these two view model types yields null, and callers then skip
        /// their work.
        /// </summary>
        private AutoVotingTabViewModel? GetViewModel() {
            if (DataContext is AutoVotingTabViewModel directVm) {
                return directVm;
            }
            if (DataContext is MainWindowViewModel mainVm) {
                return mainVm.AutoVotingTabViewModel;
            }
            return null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            try {
                var vm = GetViewModel();
                if (vm == null) {
                    Log.Warning("AutoVotingView: ViewModelが取得できませんでした");
                    return;
                }

                // 前回購読したViewModelが残っていたら解除
                if (_subscribedViewModel != null) {
                    UnsubscribeFromViewModel(_subscribedViewModel);
                }
                // 念のため現VMも解除してから購読（防御的）
                UnsubscribeFromViewModel(vm);

                // Because the handlers were detached just before this, each event has exactly one
                // handler from this view, even when Loaded fires again after a tab switch.
                vm.VotingModeActivationConfirmationRequested += OnVotingModeActivationConfirmationRequested;
                vm.VotingModeActivationSucceeded += OnVotingModeActivationSucceeded;
                vm.VotingModeActivationFailed += OnVotingModeActivationFailed;
                vm.ModelChangeEndsVotingModeConfirmationRequested += OnModelChangeEndsVotingModeConfirmationRequested;
                vm.VotingModeTerminationNotificationRequested += OnVotingModeTerminationNotificationRequested;
                _subscribedViewModel = vm;

                // This call comes after the handlers are attached, so an event raised during it is
                // not missed.
                vm.OnNavigatedTo();
            } catch (Exception ex) {
                Log.Error(ex, "自動投票タブの初期化中にエラーが発生しました");
            }
        }

        /// <summary>
        /// Only the stored instance is detached; if Loaded never subscribed, the field is null and
        /// nothing happens.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) {
            if (_subscribedViewModel != null) {
                UnsubscribeFromViewModel(_subscribedViewModel);
                _subscribedViewModel = null;
            }
        }

        private void UnsubscribeFromViewModel(AutoVotingTabViewModel vm) {
            vm.VotingModeActivationConfirmationRequested -= OnVotingModeActivationConfirmationRequested;
            vm.VotingModeActivationSucceeded -= OnVotingModeActivationSucceeded;
            vm.VotingModeActivationFailed -= OnVotingModeActivationFailed;
            vm.ModelChangeEndsVotingModeConfirmationRequested -= OnModelChangeEndsVotingModeConfirmationRequested;
            vm.VotingModeTerminationNotificationRequested -= OnVotingModeTerminationNotificationRequested;
        }

        private void OnModelChangeEndsVotingModeConfirmationRequested(object? sender, System.EventArgs e) {
            if (sender is not AutoVotingTabViewModel vm) {
                return;
            }
            var confirmResult = DialogService.ShowMessage(
                Window.GetWindow(this),
                "投票モデルを変更すると自動投票モードは終了します。よろしいですか？",
                "投票モデルの変更確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Yes goes ahead with the model change. No, or closing the dialog, calls
            // CancelModelChangeSelection instead.
            if (confirmResult == MessageBoxResult.Yes) {
                vm.ConfirmModelChangeEndsVotingMode();
            } else {
                vm.CancelModelChangeSelection();
            }
        }

        private void OnVotingModeActivationConfirmationRequested(object? sender, VotingMode target) {
            if (sender is not AutoVotingTabViewModel vm) {
                return;
            }
            string modeName;
            string title;
            // Only FullAuto gets the full-auto text and title; every other VotingMode value is
            // described as semi-automatic.
            if (target == VotingMode.FullAuto) {
                modeName = "全自動投票を有効にします。確認画面を放置すると15秒後に自動で投票が実行されます。";
                title = "全自動投票の有効化";
            } else {
                modeName = "半自動投票を有効にします。確認画面で OK を押した場合のみ投票されます。";
                title = "半自動投票の有効化";
            }
            // The dialog is modal, so while it is open IsThreadModal is true and any termination
            // notice is held by the queue. Yes confirms activation, and any other answer cancels
            // the pending mode change.
            var confirmResult = DialogService.ShowMessage(
                Window.GetWindow(this),
                "IPAT 投票機能について、以下をご確認のうえ同意してください。\n\n" +
                "・投票の成否は保証されません。通信や外部要因により投票結果が不明となる場合があります。\n" +
                "・投票結果は必ずご自身でIPATサイト等でご確認ください。\n" +
                "・投票操作は自己責任で行ってください。JRAの利用規約・免責事項に同意したものとみなします。\n" +
                "・対象は予測済みの当日全レースです。発走2分前に最新オッズで確認画面が表示されます (確認画面は発走時刻で自動的に閉じます)。\n\n" +
                modeName,
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirmResult == MessageBoxResult.Yes) {
                vm.ConfirmVotingModeActivation();
            } else {
                vm.CancelPendingVotingModeChange();
            }
        }

        private void OnVotingModeActivationSucceeded(object? sender, string message) {
            DialogService.ShowMessage(Window.GetWindow(this), message, "投票モードの有効化", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnVotingModeActivationFailed(object? sender, string message) {
            DialogService.ShowMessage(Window.GetWindow(this), message, "投票モードを有効化できませんでした", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The notice goes through the queue rather than straight to a dialog, so it never appears
        /// on top of an open modal dialog and duplicates are merged.
        /// </summary>
        private void OnVotingModeTerminationNotificationRequested(object? sender, string message) {
            _terminationNotices.Notify(message);
        }
    }
}
