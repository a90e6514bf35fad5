/*
 * Draws attention to a WPF window with the system exclamation sound or, for an inactive window
 * that has a handle, a taskbar flash through Win32 FlashWindowEx.
 */
using System;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Nordatra.WpfFoundation.Helpers;

/// <summary>確認が必要なウィンドウに利用者の注意を向ける（通知音・タスクバーの点滅）。</summary>
public static class WindowAttentionHelper
{
    /// <summary>
    /// Win32 FLASHW_ALL flashes both the caption and the taskbar button.
    /// </summary>
    private const uint FlashAll = 0x3;
    /// <summary>
    /// FLASHW_TIMERNOFG keeps the flashing going until the window comes to the foreground.
    /// </summary>
    private const uint FlashUntilForeground = 0xC;

    /// <summary>Windows の通知音を鳴らす。</summary>
    public static void PlayNotificationSound() => SystemSounds.Exclamation.Play();

    /// <summary>ウィンドウがアクティブでなければ、前面に出るまでタスクバーのボタンを点滅させる。</summary>
    public static void FlashTaskbarIfInactive(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.IsActive)
        {
            return;
        }

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            Window = handle,
            Flags = FlashAll | FlashUntilForeground,
            Count = uint.MaxValue,
            Timeout = 0,
        };
        // Timeout 0 uses the default cursor blink rate; the return value only reports the window's
        // earlier active state and is ignored.
        FlashWindowEx(ref info);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashWindowInfo info);

    /// <summary>
    /// Sequential layout mirrors Win32 FLASHWINFO, whose first field must hold the struct size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWindowInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
}
