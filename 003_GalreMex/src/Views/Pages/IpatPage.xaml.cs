/*
 * Code-behind for the IPAT page that binds to the main window view model, shows a warning dialog
 * before a deposit goes ahead, and keeps the PIN box in step with the view model. Clicking the
 * deposit button runs the view model's request command while the page is listening for its
 * confirmation event; the listener shows an OK/Cancel dialog and, only on OK, awaits the deposit
 * and balance refresh. Because a PasswordBox cannot be bound, typed text is pushed into the view
 * model, and the box is cleared when the view model empties the value. Each time the page loads,
 * it asks the view model to re-check its gate state.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Nordatra.WpfFoundation.Services;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Ipat;

namespace GalreMex.Views.Pages;

/// <summary>
/// IPAT連携ページ (Code-behind)
/// 入金確認ダイアログの表示と暗証番号入力欄の同期を制御する。
/// </summary>
public partial class IpatPage : Page
{
    #region フィールド

    /// <summary>
    /// Kept so that the constructor can subscribe to its IPAT child and the handlers can reach it
    /// later; the private Ipat property reads through it.
    /// </summary>
    private readonly MainWindowViewModel _viewModel;

    #endregion

    #region コンストラクタ

    /// <summary>
    /// IpatPageのコンストラクタ
    /// </summary>
    public IpatPage(MainWindowViewModel viewModel)
    {
        InitializeComponent();

        // Checked before the subscription below, which dereferences _viewModel.Ipat and would
        // otherwise fail with a less clear exception.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;

        // PasswordBoxはバインドができないため、ViewModelのプロパティ変更を監視して同期する
        _viewModel.Ipat.PropertyChanged += OnIpatPropertyChanged;

        // ページ表示のたびに、状態確認ゲートの通過状態を判定し直す
        Loaded += Page_Loaded;
    }

    #endregion

    #region プロパティ

    /// <summary>IPATページの操作を一元的に束ねるViewModel</summary>
    private IpatTabViewModel Ipat => _viewModel.Ipat;

    #endregion

    #region イベントハンドラー

    /// <summary>
    /// 「入金する」ボタンがクリックされたときの処理
    /// ViewModelのRequestDepositCommandを実行。内部で入金確認を求めるイベントが発生するのでコードビハインドでダイアログを表示する
    /// </summary>
    private void OnRequestDepositClick(object sender, RoutedEventArgs e)
    {
        var vm = Ipat;
        // The handler is attached only around Execute and removed in finally, so it receives
        // confirmation requests raised while Execute runs and is not left subscribed if Execute
        // throws.
        vm.DepositConfirmationRequested += OnDepositConfirmationRequested;
        try
        {
            vm.RequestDepositCommand.Execute(null);
        }
        finally
        {
            vm.DepositConfirmationRequested -= OnDepositConfirmationRequested;
        }
    }

    /// <summary>
    /// ViewModelからの入金確認要求を受けて確認ダイアログを表示し、承認されたら入金処理を実行する
    /// </summary>
    private async void OnDepositConfirmationRequested(object? sender, int amount)
    {
        // Only the IPAT view model may ask for confirmation, because the deposit call below is
        // made on the sender itself.
        if (sender is not IpatTabViewModel ipatViewModel)
        {
            return;
        }

        // The amount uses the N0 format, so 10000 is shown as "10,000" with no decimals.
        string guardMessage =
            $"IPAT へ {amount:N0} 円を入金します。\n\n" +
            "・入金の成否は保証されません。結果は必ず残高照会またはIPATサイトでご自身でご確認ください。\n" +
            "・通信障害等により入金が実行できなかった場合、JRA・通信会社・指定銀行は責任を負いません。\n" +
            "・本操作は自己責任で行ってください。";

        // Any result other than OK, including Cancel or closing the dialog, leaves the deposit
        // unexecuted.
        if (DialogService.ShowMessage(
            Window.GetWindow(this),
            guardMessage,
            "IPAT入金の確認",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            await ipatViewModel.ConfirmDepositAndRefreshBalanceAsync(amount);
        }
    }

    /// <summary>
    /// ページがロードされた時（ページ表示のたび）の処理
    /// 状態確認ゲートの通過状態を再判定する
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs on every Loaded, so navigating back to the page re-evaluates the gate instead of
        // keeping the earlier result.
        _viewModel.Ipat.RefreshGateState();
    }

    /// <summary>
    /// Copies the box's text into the view model on every change, standing in for the binding a
    /// PasswordBox does not support.
    /// </summary>
    private void OnAnshoNumberPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            Ipat.AnshoNumberInput = passwordBox.Password;
        }
    }

    /// <summary>
    /// IPAT ViewModelのプロパティ変更を監視
    /// </summary>
    private void OnIpatPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The length check ends the round trip: Clear raises PasswordChanged, which writes an
        // empty string back, and that second notification sees an empty box and does nothing.
        if (e.PropertyName == nameof(IpatTabViewModel.AnshoNumberInput) && string.IsNullOrEmpty(Ipat.AnshoNumberInput) && AnshoNumberInputBox.Password.Length > 0)
        {
            AnshoNumberInputBox.Clear();
        }
    }

    #endregion
}
