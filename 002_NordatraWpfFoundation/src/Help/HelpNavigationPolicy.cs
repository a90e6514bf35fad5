using System;

namespace Nordatra.WpfFoundation.Help;

/// <summary>ヘルプ表示（WebView2）で起きた遷移の扱い。</summary>
public enum HelpNavigationAction
{
    /// <summary>遷移させる（自分で表示した HTML）。</summary>
    Allow,

    /// <summary>止める。</summary>
    Cancel,

    /// <summary>止めて、外部ブラウザーで開く（利用者が押した http/https のリンク）。</summary>
    OpenExternal,
}

/// <summary>
/// ヘルプ表示で許す遷移を決める。自分で表示すると予告した HTML の読み込みだけを通し、
/// 利用者が押した Web のリンクは外部ブラウザーへ回し、それ以外はすべて止める。
/// </summary>
public sealed class HelpNavigationPolicy
{
    private bool _htmlNavigationExpected;

    /// <summary>次に来る文字列 HTML の読み込み（NavigateToString）を 1 回だけ許す。</summary>
    public void ExpectHtmlNavigation(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        _htmlNavigationExpected = true;
    }

    /// <summary>予告した読み込みが始まらなかったときに取り消す。</summary>
    public void CancelHtmlNavigation() => _htmlNavigationExpected = false;

    /// <summary>遷移先 <paramref name="uri"/> の扱いを決める。</summary>
    public HelpNavigationAction Decide(string? uri, bool isUserInitiated)
    {
        if (uri is null)
        {
            return HelpNavigationAction.Cancel;
        }

        // NavigateToString shows up as a data: URL (about:blank for a very short page).
        if (_htmlNavigationExpected
            && (uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)
                || uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase)))
        {
            _htmlNavigationExpected = false;
            return HelpNavigationAction.Allow;
        }

        if (isUserInitiated
            && Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
            && !parsed.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase))
        {
            return HelpNavigationAction.OpenExternal;
        }

        return HelpNavigationAction.Cancel;
    }
}
