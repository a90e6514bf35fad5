/*
 * Wizard window that closes itself with a dialog result that matches the view model's outcome:
 * true on Completed, false on Cancelled.
 */
using System.Windows;
using Wpf.Ui.Controls;
using GalreMex.ViewModels.Wizard;

namespace GalreMex.Views.Wizard;

/// <summary>
/// モデルトレーニングウィザードウィンドウ
/// </summary>
public partial class WizardWindow : FluentWindow
{
    /// <summary>
    /// ViewModel を受け取るコンストラクタ（DI 解決用）
    /// </summary>
    public WizardWindow(WizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.Completed += (s, config) =>
        {
            // Setting DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws.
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
