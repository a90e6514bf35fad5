/*
 * Shows the prediction tab's event log in its own window, bound directly to the given
 * PredictionTabViewModel.
 */
using Wpf.Ui.Controls;
using GalreMex.ViewModels.Prediction;

namespace GalreMex.Views.Prediction;

/// <summary>イベントログ専用のウィンドウ。</summary>
public partial class EventLogWindow : FluentWindow
{
    public EventLogWindow(PredictionTabViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
