/*
 * Keeps a window inside the work area of the monitor it is on, falling back to the primary work
 * area when no monitor is found. ClampIntoWorkArea shrinks the window to fit and then moves it
 * inside. LimitHeightToWorkArea caps only the height and moves the window up when its bottom edge
 * overflows.
 */
using System;
using System.Windows;

namespace Nordatra.WpfFoundation.Helpers;

/// <summary>ウィンドウをモニターの作業領域に収める。</summary>
public static class WindowPlacementHelper
{
    /// <summary>
    /// はみ出しているウィンドウを、載っているモニターの作業領域の内側へ戻す。作業領域より大きければ縮める。
    /// Loaded 以降（サイズが決まってから）に呼ぶ。
    /// </summary>
    public static void ClampIntoWorkArea(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Maximized and minimized windows are left as they are, because only the Normal state uses
        // Left, Top, Width and Height.
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        var area = GetWorkArea(window);
        // Example: with a 1920×1040 area and an ActualWidth of 2000, width becomes 1920 and Width
        // is set. A 1200-wide window keeps its size.
        var width = Math.Min(window.ActualWidth, area.Width);
        var height = Math.Min(window.ActualHeight, area.Height);
        if (width < window.ActualWidth)
        {
            window.Width = width;
        }

        if (height < window.ActualHeight)
        {
            window.Height = height;
        }

        // Because width never exceeds area.Width, the upper bound is never below area.Left.
        // Example: Left 1800, width 400 and Right 1920 give Left 1520.
        window.Left = Math.Clamp(window.Left, area.Left, area.Right - width);
        window.Top = Math.Clamp(window.Top, area.Top, area.Bottom - height);
    }

    /// <summary>ウィンドウの高さの上限を、載っているモニターの作業領域の高さにする。</summary>
    public static void LimitHeightToWorkArea(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var area = GetWorkArea(window);
        window.MaxHeight = area.Height;
        if (window.Top + window.ActualHeight > area.Bottom)
        {
            // Example: area Top 0 and Bottom 1040 with ActualHeight 1200 give Top = max(0, 1040 −
            // 1040) = 0. With ActualHeight 300 and Top 900, Top becomes 740.
            window.Top = Math.Max(area.Top, area.Bottom - Math.Min(window.ActualHeight, area.Height));
        }
    }

    private static Rect GetWorkArea(Window window)
        => MonitorHelper.GetMonitorFromWindow(window)?.WorkArea ?? SystemParameters.WorkArea;
}
