/*
 * Dialog bound to SetupMaintenanceDialogViewModel that exposes the chosen operation and year after
 * it closes. The OK button sets DialogResult to true, which ends a ShowDialog call with true.
 */
using System;
using System.Windows;
using Nordatra.WpfFoundation.ViewModels;
using Wpf.Ui.Controls;

namespace Nordatra.WpfFoundation.Views;

/// <summary>再セットアップ／リビルドと取得開始年を選ぶダイアログ。実行で DialogResult = true。</summary>
public partial class SetupMaintenanceDialog : FluentWindow
{
    private readonly SetupMaintenanceDialogViewModel _viewModel;

    public SetupMaintenanceDialog(SetupMaintenanceDialogViewModel viewModel)
    {
        // The view model is checked before InitializeComponent, so a null argument fails before
        // any XAML loads.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _viewModel;
    }

    /// <summary>選んだ操作。</summary>
    public MaintenanceOperation SelectedOperation => _viewModel.SelectedOperation;

    /// <summary>選んだ取得開始年。</summary>
    public int SelectedYear => _viewModel.SelectedYear;

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
