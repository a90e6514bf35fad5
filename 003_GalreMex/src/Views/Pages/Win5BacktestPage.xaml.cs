/*
 * WIN5 backtest page code-behind; it binds to the main window view model and throws at
 * construction if that is null.
 */
using System.Windows.Controls;
using System;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages;

/// <summary>
/// WIN5バックテストページ
/// </summary>
public partial class Win5BacktestPage : System.Windows.Controls.Page
{
    public Win5BacktestPage(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }
}
