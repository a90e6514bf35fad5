/*
 * Win5 page code-behind that binds to the main window view model and fails fast when passed null.
 */
using System.Windows.Controls;
using System;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages;

/// <summary>
/// Win5予想ページ
/// </summary>
public partial class Win5Page : System.Windows.Controls.Page
{
    public Win5Page(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }
}
