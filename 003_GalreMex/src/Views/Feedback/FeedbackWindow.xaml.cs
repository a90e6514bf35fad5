/*
 * Shows the feedback dialog for its view model and turns the view model's events into message
 * boxes. A successful send shows a thank-you message, sets DialogResult to true and closes the
 * window. A failed send, or an item that could not be opened, shows a warning and leaves the
 * window open. Handlers are attached in the constructor and detached when the window starts
 * closing, so the view model stops referencing this window through its events.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GalreMex.ViewModels.Feedback;
using Nordatra.WpfFoundation.Helpers;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Views.Feedback;

/// <summary>
/// フィードバック送信ウィンドウ
/// </summary>
public partial class FeedbackWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly FeedbackWindowViewModel _viewModel;

    public FeedbackWindow(FeedbackWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        _viewModel.SendSucceeded += OnSendSucceeded;
        _viewModel.SendFailed += OnSendFailed;
        _viewModel.MessageRequested += OnMessageRequested;
        Closing += FeedbackWindow_Closing;
        // Clamping waits for Loaded so that the window's final size and position are known.
        Loaded += (_, _) => ClampIntoWorkArea();
    }

    private void ClampIntoWorkArea()
    {
        WindowPlacementHelper.ClampIntoWorkArea(this);
    }

    private void OnSendSucceeded()
    {
        DialogService.ShowMessage(this, "送信しました。\nご協力ありがとうございます。", "送信完了",
            MessageBoxButton.OK, MessageBoxImage.Information);
        // True tells the caller of ShowDialog that the send went through. The cancel button sets
        // false instead.
        DialogResult = true;
        Close();
    }

    private void OnSendFailed(string message)
    {
        DialogService.ShowMessage(this, message, "送信エラー",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnMessageRequested(string message)
    {
        DialogService.ShowMessage(this, message, "開けませんでした",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void FeedbackWindow_Closing(object? sender, CancelEventArgs e)
    {
        _viewModel.SendSucceeded -= OnSendSucceeded;
        _viewModel.SendFailed -= OnSendFailed;
        _viewModel.MessageRequested -= OnMessageRequested;
    }

}
