/*
 * Turns LicenseViewModel events into windows: a single login progress window that disables its
 * owner while open, and a modal account window. The handlers follow DataContext, detached from the
 * old view model and attached to the new one. When the progress window closes, its Closed handler
 * calls CancelLogin unless the view model asked for the close or the cancel button already did.
 * Either way, each close cancels at most once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalreMex.ViewModels.License;
using GalreMex.Services;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Views.License;

using Serilog;

/// <summary>
/// ライセンス情報ヘッダービューのコードビハインド
/// 複雑なポップアップロジックをコードビハインドで処理
/// </summary>
public partial class LicenseHeaderView : UserControl
{
    private readonly SingleInstanceWindow<LoginProgressWindow> _loginProgressWindow = new();
    /// <summary>
    /// Set just before a close that the view model requested and reset in the window's Closed
    /// handler, so that close is not treated as a user cancel.
    /// </summary>
    private bool _closeRequestedByViewModel;
    /// <summary>
    /// True while the modal opened by ShowLicenseDialog is showing. It blocks a second account
    /// window.
    /// </summary>
    private bool _licenseWindowOpen;

    public LicenseHeaderView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is LicenseViewModel oldVm)
        {
            oldVm.LoginProgressWindowRequested -= OnLoginProgressWindowRequested;
            oldVm.LoginProgressWindowCloseRequested -= OnLoginProgressWindowCloseRequested;
            oldVm.ShowAccountWindowRequested -= OnShowAccountWindowRequested;
        }
        if (e.NewValue is LicenseViewModel newVm)
        {
            newVm.LoginProgressWindowRequested += OnLoginProgressWindowRequested;
            newVm.LoginProgressWindowCloseRequested += OnLoginProgressWindowCloseRequested;
            newVm.ShowAccountWindowRequested += OnShowAccountWindowRequested;
        }
    }

    private void OnLoginProgressWindowRequested(object? sender, EventArgs e)
    {
        // 自動保存経由の再認証など、ダイアログオーナー未指定で開くと中央表示に
        // なるため、開くウィンドウ自体でオーナー解決する （Bug-016）
        var created = _loginProgressWindow.Current is null;
        var window = _loginProgressWindow.ShowOrActivate(CreateLoginProgressWindow, OwnerWindowResolver.SetShellOwner);
        if (created && window.Owner is not null && ReferenceEquals(_loginProgressWindow.Current, window))
        {
            window.Owner.IsEnabled = false;
        }
    }

    private LoginProgressWindow CreateLoginProgressWindow()
    {
        // The view model is captured when the window is created. A later DataContext change does
        // not redirect this window's CancelLogin calls.
        var vm = DataContext as LicenseViewModel;
        var cancelRequested = false;
        var window = new LoginProgressWindow();

        window.CancelRequested += (_, _) =>
        {
            cancelRequested = true;
            vm?.CancelLogin();
        };

        window.Closed += (_, _) =>
        {
            if (window.Owner is not null)
            {
                // Re-enables the owner that was disabled when the window opened.
                window.Owner.IsEnabled = true;
            }

            if (!cancelRequested && !_closeRequestedByViewModel)
            {
                // Any close that came neither from the cancel button nor from the view model also
                // cancels the login.
                vm?.CancelLogin();
            }

            _closeRequestedByViewModel = false;
        };

        return window;
    }

    private void OnLoginProgressWindowCloseRequested(object? sender, EventArgs e)
    {
        if (_loginProgressWindow.Current is null)
        {
            return;
        }

        // Set before Close so the Closed handler sees it and skips CancelLogin.
        _closeRequestedByViewModel = true;
        _loginProgressWindow.Close();
    }

    private void OnShowAccountWindowRequested(object? sender, EventArgs e)
    {
        // 自動保存・ライセンス認証の最中はモーダルを重ねさせない。
        // ユーザーの手動クリックは認証中でもガード状態ではないため影響しない。
        if (_licenseWindowOpen)
        {
            Log.Debug("ライセンス関連のウィンドウを表示中のため、アカウント情報ウィンドウを重ねて開きません");
            return;
        }

        try
        {
            var windowFactory = (DataContext as LicenseViewModel)?.WindowFactory;
            if (windowFactory is null)
            {
                Log.Warning("IWindowFactory が ViewModel 経由で取得できないため、アカウント情報ウィンドウを表示しません");
                return;
            }
            var accountWindow = windowFactory.CreateAccountWindow();
            // The account window is owned by the window that contains this view.
            accountWindow.Owner = Window.GetWindow(this);
            ShowLicenseDialog(accountWindow);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "アカウント情報ウィンドウの表示に失敗しました");
        }
    }

    /// <summary>
    /// The flag is cleared in finally, so a dialog that throws does not block later account
    /// windows.
    /// </summary>
    private void ShowLicenseDialog(Window window)
    {
        _licenseWindowOpen = true;
        try
        {
            window.ShowDialog();
        }
        finally
        {
            _licenseWindowOpen = false;
        }
    }
}
