/*
 * Binds the window to its view model, starts the view model's load without awaiting once the
 * window has loaded, and closes the window when the view model raises CloseRequested.
 */
using GalreMex.Infrastructure;
using GalreMex.ViewModels.FeatureList;

namespace GalreMex.Views.FeatureList;

/// <summary>
/// 持込特徴量の値と統計を表示するウィンドウ
/// </summary>
public partial class ImportedFeatureDetailWindow : Wpf.Ui.Controls.FluentWindow
{
    public ImportedFeatureDetailWindow(ImportedFeatureDetailViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.LoadAsync().SafeFireAndForget(nameof(ImportedFeatureDetailWindow));
        viewModel.CloseRequested += (_, _) => Close();
    }
}
