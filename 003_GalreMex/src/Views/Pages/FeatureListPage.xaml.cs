/*
 * Feature list page code-behind that loads its XAML and binds the main window view model, refusing
 * a null one.
 */
using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages;

/// <summary>特徴量一覧ページ。</summary>
public partial class FeatureListPage : Page
{
    /// <inheritdoc/>
    public FeatureListPage(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }
}
