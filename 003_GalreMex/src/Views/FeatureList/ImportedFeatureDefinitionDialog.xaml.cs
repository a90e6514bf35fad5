/*
 * Binds the dialog to its view model and closes the window when the view model raises either
 * Completed or Cancelled, without setting a DialogResult.
 */
using GalreMex.ViewModels.FeatureList;

namespace GalreMex.Views.FeatureList;

/// <summary>
/// 持込特徴量の定義を作るダイアログ
/// </summary>
public partial class ImportedFeatureDefinitionDialog : Wpf.Ui.Controls.FluentWindow
{
    public ImportedFeatureDefinitionDialog(ImportedFeatureDefinitionDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Completed += (_, _) => Close();
        viewModel.Cancelled += (_, _) => Close();
    }
}
