/*
 * Window that hosts the derived feature wizard. It binds the given view model and closes itself
 * with DialogResult true when the view model reports completion, or false when it reports
 * cancellation.
 */
using Wpf.Ui.Controls;
using GalreMex.ViewModels.FeatureList.Wizard;

namespace GalreMex.Views.FeatureList.Wizard;

/// <summary>
/// 派生特徴量ウィザードウィンドウ
/// </summary>
public partial class FeatureWizardWindow : FluentWindow
{
    public FeatureWizardWindow(FeatureWizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.Completed += (s, spec) =>
        {
            DialogResult = true;
            Close();
        };

        viewModel.Cancelled += (s, e) =>
        {
            DialogResult = false;
            Close();
        };
    }
}
