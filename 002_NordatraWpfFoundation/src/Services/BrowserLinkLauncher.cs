/*
 * Opens a URL in the default browser and, if that fails, copies the URL to the clipboard and
 * builds a message for the user. Open accepts only absolute http or https URLs. It calls the open
 * delegate, falls back to the copy delegate, and turns exceptions from either delegate into a
 * false result. OpenAndNotify wraps Open and shows the failure text as a warning. Default wires in
 * a shell launch and the WPF clipboard.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Serilog;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// URL を既定のブラウザーで開く。開けなければ URL をクリップボードへ退避し、利用者に見せる案内文を返す。
/// </summary>
/// <remarks>
/// 開く処理とクリップボード退避は差し替えられる（テストや別の起動方法のため）。
/// </remarks>
public sealed class BrowserLinkLauncher
{
    /// <summary>
    /// Each delegate returns false, or throws, to signal failure; Open handles both cases the same
    /// way.
    /// </summary>
    private readonly Func<string, bool> _open;
    private readonly Func<string, bool> _copyToClipboard;

    /// <summary>シェル実行でブラウザーを開き、WPF のクリップボードへ退避する既定のインスタンス。</summary>
    public static BrowserLinkLauncher Default { get; } = new(OpenWithShell, CopyWithWpfClipboard);

    /// <param name="open">URL を開き、開けたら true を返す処理。</param>
    /// <param name="copyToClipboard">URL をクリップボードへ写し、写せたら true を返す処理。</param>
    public BrowserLinkLauncher(Func<string, bool> open, Func<string, bool> copyToClipboard)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _copyToClipboard = copyToClipboard ?? throw new ArgumentNullException(nameof(copyToClipboard));
    }

    /// <summary>
    /// URL を開く。開けたら null、開けなければ利用者に見せる案内文を返す。
    /// </summary>
    /// <param name="url">開く URL。http/https 以外と空は開かない。</param>
    /// <param name="guidance">開けなかったときに案内文の最後へ添える一文（例: 「ページをご確認ください。」）。</param>
    public string? Open(string? url, string guidance)
    {
        // A rejected URL is neither opened nor copied to the clipboard.
        if (!IsWebUrl(url))
        {
            Log.Warning("開けない形式のリンクのため、ブラウザーを起動しませんでした");
            // A null URL becomes empty, so the message then holds only the head and the guidance,
            // with no URL line.
            return BuildFailureMessage(url ?? string.Empty, copiedToClipboard: false, guidance);
        }

        bool opened;
        try
        {
            // The URL cannot be null here, because IsWebUrl rejects null.
            opened = _open(url!);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ブラウザーを起動できませんでした");
            opened = false;
        }

        // On success no message is built and no copy is attempted.
        if (opened)
        {
            return null;
        }

        bool copied;
        try
        {
            copied = _copyToClipboard(url!);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "URL をクリップボードへ退避できませんでした");
            copied = false;
        }

        // The URL is always shown, so the user can open it by hand whether or not the copy worked.
        return BuildFailureMessage(url!, copied, guidance);
    }

    /// <summary>
    /// URL を開き、開けなければ <paramref name="dialogs"/> で警告を出す。
    /// </summary>
    /// <returns>開けたら true。</returns>
    public bool OpenAndNotify(string? url, IDialogService dialogs)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        var failure = Open(url, "ページをご確認ください。");
        if (failure is null)
        {
            return true;
        }

        dialogs.ShowWarning(failure, "リンクを開けませんでした");
        return false;
    }

    /// <summary>開けなかったときの案内文。URL を示し、クリップボードへ写せたかどうかを添える。</summary>
    public static string BuildFailureMessage(string uri, bool copiedToClipboard, string guidance)
    {
        // Example: when the copy succeeds, the text reads head, a newline, the copy line plus the
        // guidance, a blank line, and then the URL.
        var copyLine = copiedToClipboard
            ? "URL をクリップボードにコピーしました。ブラウザーに貼り付けて開き、"
            : "次の URL をブラウザーで開き、";
        var head = "ブラウザーを開けませんでした。";
        // An empty URL produces the single line head + guidance, for example
        // "ブラウザーを開けませんでした。ページをご確認ください。".
        return string.IsNullOrEmpty(uri)
            ? head + guidance
            : $"{head}\n{copyLine}{guidance}\n\n{uri}";
    }

    /// <summary>
    /// Relative paths and schemes such as mailto or file fail this check.
    /// </summary>
    private static bool IsWebUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static bool OpenWithShell(string url)
    {
        // Shell execution passes the URL to the handler registered for its scheme. An exception
        // from Process.Start reaches Open's catch and counts as not opened.
        using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return true;
    }

    private static bool CopyWithWpfClipboard(string url)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // The WPF clipboard must be used on the UI (STA) thread. Other threads re-run this method
        // there synchronously, where CheckAccess is then true.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => CopyWithWpfClipboard(url));
        }

        Clipboard.SetText(url);
        return true;
    }
}
