using System.Linq;
using System.Windows;
using Serilog;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// ダイアログやサブウィンドウのオーナー（親ウィンドウ）を決めて設定する。
/// </summary>
/// <remarks>
/// オーナーにできるのは、表示済みで、対象自身ではないウィンドウだけ。見つからなければオーナーなしで開く。
/// </remarks>
public static class OwnerWindowResolver
{
    /// <summary>
    /// 今オーナーにすべきウィンドウ: アクティブなウィンドウ、なければメインウィンドウ。なければ null。
    /// </summary>
    public static Window? Resolve() => ResolveExcluding(null);

    /// <summary>
    /// <paramref name="preferred"/> がオーナーにできればそれを、できなければ <see cref="Resolve"/> 相当を返す。
    /// <paramref name="dialog"/> 自身は候補から外す。
    /// </summary>
    public static Window? ResolvePreferring(Window? preferred, Window? dialog = null)
        => IsUsableOwner(preferred, dialog) ? preferred : ResolveExcluding(dialog);

    /// <summary>アクティブなウィンドウ（なければメインウィンドウ）を <paramref name="window"/> のオーナーにする。</summary>
    public static void SetOwner(Window window) => TrySetOwner(window, ResolveExcluding(window));

    /// <summary>
    /// メインウィンドウ（シェル）をオーナーにする。モードレスのサブウィンドウを、開いた元のダイアログではなく
    /// アプリ本体に従わせるために使う。メインウィンドウが使えなければ <see cref="SetOwner"/> と同じ。
    /// </summary>
    public static void SetShellOwner(Window window)
    {
        var shell = Application.Current?.MainWindow;
        if (!TrySetOwner(window, shell))
        {
            SetOwner(window);
        }
    }

    /// <summary>
    /// <paramref name="owner"/> がオーナーにできれば設定して true。null・自分自身・未表示なら何もせず false。
    /// </summary>
    public static bool TrySetOwner(Window window, Window? owner)
    {
        if (window is null || !IsUsableOwner(owner, window))
        {
            return false;
        }

        try
        {
            window.Owner = owner;
            return true;
        }
        catch (System.InvalidOperationException ex)
        {
            // WPF refuses an owner that would form a cycle or that was never shown.
            Log.Debug(ex, "オーナーウィンドウを設定できませんでした");
            return false;
        }
    }

    private static Window? ResolveExcluding(Window? excluded)
    {
        var app = Application.Current;
        if (app is null)
        {
            return null;
        }

        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && IsUsableOwner(w, excluded));
        if (active is not null)
        {
            return active;
        }

        return IsUsableOwner(app.MainWindow, excluded) ? app.MainWindow : null;
    }

    private static bool IsUsableOwner(Window? candidate, Window? target)
        => candidate is not null
           && !ReferenceEquals(candidate, target)
           && candidate.IsLoaded
           && candidate.IsVisible;
}
