/*
 * Shows a ProgressWindowViewModel and closes itself when the model reports completion. A close
 * attempted before completion becomes a cancel request and is refused, so the window closes only
 * after the worker finishes.
 */
using System;
using System.ComponentModel;
using Nordatra.WpfFoundation.ViewModels;
using Wpf.Ui.Controls;

namespace Nordatra.WpfFoundation.Views;

/// <summary>
/// 進捗ウィンドウ。ViewModel が完了を知らせると閉じる。完了前に閉じようとした場合は中止を要求し、完了を待って閉じる。
/// </summary>
public partial class ProgressWindow : FluentWindow
{
    private readonly ProgressWindowViewModel _viewModel;

    public ProgressWindow(ProgressWindowViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.Completed += OnCompleted;
        // 表示前に処理が終わっていた場合も閉じる。
        Loaded += (_, _) => { if (_viewModel.IsCompleted) Close(); };
        Closed += (_, _) => _viewModel.Completed -= OnCompleted;
    }

    /// <summary>
    /// Completed may fire on a worker thread, so Close is posted to the window's dispatcher. The
    /// IsLoaded check skips closing before load, a case the Loaded handler covers.
    /// </summary>
    private void OnCompleted(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(() => { if (IsLoaded) Close(); });

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_viewModel.IsCompleted)
        {
            _viewModel.CancelCommand.Execute(null);
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
