using System;
using System.Collections.Generic;
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// キーごとに 1 つだけウィンドウを開くための保持者。同じキーの要求は既存ウィンドウを前面に出す。
/// </summary>
/// <typeparam name="TKey">ウィンドウを区別するキーの型。</typeparam>
/// <typeparam name="TWindow">保持するウィンドウの型。</typeparam>
/// <remarks>UI スレッドからだけ使う。閉じたウィンドウは Closed で自動的に手放す。</remarks>
public sealed class KeyedSingleInstanceWindow<TKey, TWindow>
    where TKey : notnull
    where TWindow : Window
{
    private readonly Dictionary<TKey, TWindow> _windows;

    /// <summary>キーの比較に既定の比較子を使う。</summary>
    public KeyedSingleInstanceWindow()
        : this(EqualityComparer<TKey>.Default)
    {
    }

    /// <summary>キーの比較に <paramref name="comparer"/> を使う（例: パスの大文字小文字を区別しない）。</summary>
    public KeyedSingleInstanceWindow(IEqualityComparer<TKey> comparer)
    {
        _windows = new Dictionary<TKey, TWindow>(comparer ?? EqualityComparer<TKey>.Default);
    }

    /// <summary>キーのウィンドウが開いていれば true と、そのウィンドウを返す。</summary>
    public bool TryGet(TKey key, out TWindow window)
    {
        if (_windows.TryGetValue(key, out var found))
        {
            window = found;
            return true;
        }

        window = null!;
        return false;
    }

    /// <summary>
    /// キーのウィンドウが開いていれば前面に出し、なければ <paramref name="createWindow"/> で作り、
    /// オーナーを設定して表示する。作成や表示に失敗したウィンドウは登録しない。
    /// </summary>
    /// <returns>表示中のウィンドウ（既存または新規）。</returns>
    public TWindow ShowOrActivateFor(TKey key, Func<TWindow> createWindow, Action<TWindow>? setOwner = null)
    {
        ArgumentNullException.ThrowIfNull(createWindow);

        if (_windows.TryGetValue(key, out var existing))
        {
            WindowActivation.BringToFront(existing);
            return existing;
        }

        var window = createWindow() ?? throw new InvalidOperationException("ウィンドウの生成結果が null です。");
        // Registered before Show so a re-entrant request made while the window is opening finds it.
        _windows[key] = window;
        window.Closed += (_, _) => Forget(key, window);
        try
        {
            setOwner?.Invoke(window);
            window.Show();
        }
        catch
        {
            Forget(key, window);
            throw;
        }

        return window;
    }

    /// <summary>
    /// キーのウィンドウが開いていれば閉じる。Closing で閉じるのを取り消したウィンドウは保持したままにする。
    /// </summary>
    public void Close(TKey key)
    {
        if (_windows.TryGetValue(key, out var window))
        {
            // Closed removes the entry; a cancelled close leaves it, so callers can see it is still open.
            window.Close();
        }
    }

    private void Forget(TKey key, TWindow window)
    {
        // Only the registered instance is removed; a newer window under the same key stays.
        if (_windows.TryGetValue(key, out var registered) && ReferenceEquals(registered, window))
        {
            _windows.Remove(key);
        }
    }
}
