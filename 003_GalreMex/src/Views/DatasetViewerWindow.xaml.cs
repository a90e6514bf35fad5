/*
 * Makes the view model the window's DataContext, starts its data load without awaiting once the
 * window has loaded, and disposes the view model when the window closes.
 */
using GalreMex.Infrastructure;
using GalreMex.ViewModels;

namespace GalreMex.Views;

/// <summary>
/// データセット (.oaidata) の中身を表示するウィンドウ
/// </summary>
public partial class DatasetViewerWindow : Wpf.Ui.Controls.FluentWindow
{
    public DatasetViewerWindow(DatasetViewerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // 表示されたら読み込み、閉じたら ViewModel を破棄する
        Loaded += (_, _) => viewModel.LoadDataAsync().SafeFireAndForget(nameof(DatasetViewerWindow));
        Closed += (_, _) => viewModel.Dispose();
    }
}
