/*
 * Binds the account window to an injected view model; on load it caps its height to the screen
 * work area, then awaits the view model's data load.
 */
using System;
using System.Runtime.InteropServices;
using Nordatra.WpfFoundation.Helpers;
using GalreMex.ViewModels.License;
using Serilog;

namespace GalreMex.Views.License;

/// <summary>
/// AccountWindow.xaml の相互作用ロジック
/// </summary>
public partial class AccountWindow : Wpf.Ui.Controls.FluentWindow
{
    public AccountWindow(AccountViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => LimitHeightToWorkArea();
        Loaded += async (s, e) =>
        {
            try
            {
                await viewModel.LoadAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, because this async handler has no caller
                // to catch them.
                Log.Error(ex, "読み込みに失敗しました");
            }
        };
    }

    private void LimitHeightToWorkArea()
    {
        WindowPlacementHelper.LimitHeightToWorkArea(this);
    }
}
