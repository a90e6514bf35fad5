/*
 * Training page code-behind that binds to the shared main window view model, refusing a null one
 * at construction.
 */
using System.Windows.Controls;
using System;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages;

/// <summary>
/// TrainingPage.xaml の交流ロジック
/// </summary>
public partial class TrainingPage : System.Windows.Controls.Page
{
    public TrainingPage(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }
}
