/*
 * Brings an existing window back: restores it if minimized, shows it if hidden, and activates it
 * so it comes forward with focus.
 */
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>既存ウィンドウを前面に出す共通処理。</summary>
internal static class WindowActivation
{
    /// <summary>最小化されていれば元に戻し、前面に出してフォーカスを移す。</summary>
    public static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        window.Activate();
    }
}
