/*
 * Dialog bound to SetupYearSelectionDialogViewModel that exposes the chosen year. The OK button
 * sets DialogResult to true, which closes a window opened with ShowDialog.
 */
using System;
using System.Windows;
using Nordatra.WpfFoundation.ViewModels;
using Wpf.Ui.Controls;

namespace Nordatra.WpfFoundation.Views;

/// <summary>セットアップの取得開始年を選ぶダイアログ。開始で DialogResult = true。</summary>
public partial class SetupYearSelectionDialog : FluentWindow
{
    private readonly SetupYearSelectionDialogViewModel _viewModel;

    public SetupYearSelectionDialog(SetupYearSelectionDialogViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _viewModel;
    }

    /// <summary>選んだ取得開始年。</summary>
    public int SelectedYear => _viewModel.SelectedYear;

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
