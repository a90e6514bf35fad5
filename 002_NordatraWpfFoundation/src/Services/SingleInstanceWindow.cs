using System;
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// ウィンドウ型ごとに 1 つだけ開くための保持者。開いていれば前面に出し、閉じていれば新しく作る。
/// </summary>
/// <typeparam name="TWindow">保持するウィンドウの型。</typeparam>
/// <remarks>UI スレッドからだけ使う。閉じたウィンドウは Closed で自動的に手放す。</remarks>
public sealed class SingleInstanceWindow<TWindow> where TWindow : Window
{
    private readonly KeyedSingleInstanceWindow<bool, TWindow> _windows = new();

    /// <summary>開いているウィンドウ。閉じていれば null。</summary>
    public TWindow? Current => _windows.TryGet(true, out var window) ? window : null;

    /// <summary>
    /// 開いていれば前面に出して true を返す。開いていなければ何もせず false。
    /// </summary>
    public bool TryActivate()
    {
        var window = Current;
        if (window is null)
        {
            return false;
        }

        WindowActivation.BringToFront(window);
        return true;
    }

    /// <summary>
    /// 開いていれば前面に出し、なければ <paramref name="createWindow"/> で作ってオーナーを設定し表示する。
    /// </summary>
    /// <returns>表示中のウィンドウ（既存または新規）。</returns>
    public TWindow ShowOrActivate(Func<TWindow> createWindow, Action<TWindow>? setOwner = null)
        => _windows.ShowOrActivateFor(true, createWindow, setOwner);

    /// <summary>開いていれば閉じる。</summary>
    public void Close() => _windows.Close(true);
}
