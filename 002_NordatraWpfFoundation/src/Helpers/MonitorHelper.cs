/*
 * Finds the monitor nearest a WPF window through Win32 and returns its work area, converted from
 * device pixels into WPF device-independent units. It needs the window to have a handle, so it
 * returns null when called before the native window exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Nordatra.WpfFoundation.Helpers;

/// <summary>ウィンドウが載っているモニターの情報（WPF の論理単位）。</summary>
/// <param name="WorkArea">タスクバーを除いた作業領域。</param>
public sealed record MonitorInfo(Rect WorkArea);

/// <summary>ウィンドウが表示されているモニターを調べる。</summary>
public static class MonitorHelper
{
    /// <summary>
    /// Win32 MONITOR_DEFAULTTONEAREST: a window lying off every screen still maps to the closest
    /// monitor.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// <paramref name="window"/> に最も近いモニターの情報を返す。ウィンドウにまだハンドルがない、または取得に失敗したら null。
    /// </summary>
    public static MonitorInfo? GetMonitorFromWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
        // GetMonitorInfo requires the size field to hold the struct size before the call.
        var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return null;
        }

        // Win32 reports device pixels; WPF positions windows in device-independent units.
        var workArea = new Rect(info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
        var source = PresentationSource.FromVisual(window);
        if (source?.CompositionTarget is { } target)
        {
            // Example: at 150% scaling, a 2880×1560 pixel work area becomes 1920×1040 units;
            // without a presentation source, the pixel values are returned unscaled.
            workArea.Transform(target.TransformFromDevice);
        }

        return new MonitorInfo(workArea);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref NativeMonitorInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Field order and sequential layout mirror Win32 MONITORINFO, with NativeRect matching RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }
}
