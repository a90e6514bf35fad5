/*
 * Turns the view model's save and cancel requests into a window close and maps the outcome to
 * DialogResult. Save sets an accepted flag before calling Close. Every close of the window asks
 * ConfirmClose first, and that answer can cancel the close. After the window has closed, the
 * handlers are detached and the view model is told that the window closed and that the dialog
 * finished.
 */
using System.ComponentModel;
using GalreMex.ViewModels;
using Wpf.Ui.Controls;

namespace GalreMex.Views;

/// <summary>
/// 設定画面。保存で承認、キャンセルで取り消しとして閉じ、閉じる前に
/// <see cref="SettingsWindowViewModel.ConfirmClose"/> の判断に従う。
/// </summary>
public partial class SettingsWindow : FluentWindow
{
    private readonly SettingsWindowViewModel _viewModel;
    private bool _accepted;

    public SettingsWindow(SettingsWindowViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = viewModel;
        viewModel.SaveRequested += OnSaveRequested;
        viewModel.CancelRequested += Close;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    private void OnSaveRequested()
    {
        _accepted = true;
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var decision = _viewModel.ConfirmClose();
        if (decision == SettingsWindowCloseDecision.Stay)
        {
            // Staying clears the flag, so a later close that Save did not start is not taken as
            // accepted.
            _accepted = false;
            e.Cancel = true;
            return;
        }
        DialogResult = decision.ToDialogResult(_accepted);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.SaveRequested -= OnSaveRequested;
        _viewModel.CancelRequested -= Close;
        _viewModel.OnWindowClosed();
        _viewModel.OnDialogFinished();
    }
}
