/*
 * Login progress window that only raises CancelRequested when its cancel button is pressed.
 * Closing the window and cancelling the login are left to the subscriber.
 */
using System;
using System.Windows;
using Wpf.Ui.Controls;

namespace GalreMex.Views.License;

/// <summary>
/// ログイン進捗ウィンドウ
/// </summary>
public partial class LoginProgressWindow : FluentWindow
{
    public event EventHandler? CancelRequested;

    public LoginProgressWindow()
    {
        InitializeComponent();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
