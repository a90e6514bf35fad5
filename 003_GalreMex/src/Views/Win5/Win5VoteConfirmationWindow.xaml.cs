/*
 * Confirmation window that closes when its view model raises RequestClose, refuses to close while
 * the view model reports a submission in progress, and otherwise tells the view model that it is
 * closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using GalreMex.ViewModels.Win5;
using Nordatra.WpfFoundation.Helpers;
using Wpf.Ui.Controls;

namespace GalreMex.Views.Win5;

/// <summary>
/// WIN5 予想の投票確認ウィンドウ
/// </summary>
public partial class Win5VoteConfirmationWindow : FluentWindow
{
    private readonly Win5VoteConfirmationViewModel _viewModel;

    public Win5VoteConfirmationWindow(Win5VoteConfirmationViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;

        _viewModel.RequestClose += OnRequestClose;
        Closing += OnClosing;
        Closed += OnClosed;
        // Clamping waits for Loaded so that the window has been laid out before it is fitted into
        // the work area.
        Loaded += (_, _) => ClampIntoWorkArea();
    }

    /// <summary>
    /// 表示後にウィンドウ全体がワークエリアへ収まるよう位置を補正する
    /// </summary>
    private void ClampIntoWorkArea()
    {
        WindowPlacementHelper.ClampIntoWorkArea(this);
    }

    private void OnRequestClose(object? sender, EventArgs e)
    {
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_viewModel.IsSubmitting)
        {
            // 送信中は閉じない
            e.Cancel = true;
            return;
        }

        // Reached only when the close goes ahead; a cancelled attempt returns before this call.
        _viewModel.NotifyWindowClosing();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaching here keeps the view model's event from holding a reference to the closed
        // window.
        _viewModel.RequestClose -= OnRequestClose;
    }
}
