/*
 * Shows a JV-Link error to the user through an injected presenter. The text combines the message,
 * the code and a context hint. For authentication and usage-key errors, the user is also asked
 * whether to open the JV-Link settings screen. The owner window is taken from the caller, or else
 * resolved as the active or main window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// JV-Link のエラーを利用者に示す <see cref="IJvLinkErrorPrompt"/>。
/// 利用キー・認証のエラー（-301〜-399）は、JV-Link の設定画面を開くか尋ねる。
/// </summary>
public sealed class JvLinkErrorPrompt : IJvLinkErrorPrompt
{
    /// <summary>題名を渡されなかったときの題名。</summary>
    public const string DefaultTitle = "JV-Link エラー";

    private readonly IJvLinkErrorPresenter _presenter;

    public JvLinkErrorPrompt(IJvLinkErrorPresenter presenter)
    {
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
    }

    /// <inheritdoc />
    public async Task ShowAsync(int? errorCode, string? message, string title = DefaultTitle,
        Window? owner = null, JvLinkErrorContext context = JvLinkErrorContext.Runtime)
    {
        var text = BuildMessage(errorCode, message, context);
        // An owner passed in by the caller takes precedence over the resolved active or main
        // window.
        var resolvedOwner = owner ?? OwnerWindowResolver.Resolve();
        // A null code, or any code outside −301 to −399, produces only a notice with no settings
        // question.
        if (!IsSettingsError(errorCode))
        {
            _presenter.ShowNotice(text, title, resolvedOwner!);
            return;
        }

        // The question comes after any context hint that BuildMessage added.
        var question = text + "\n\nJV-Link の設定画面を開きますか？";
        if (_presenter.ConfirmOpenSettings(question, title, resolvedOwner!))
        {
            // Settings open only when the user answers yes, and the returned task completes only
            // after that call does.
            await _presenter.OpenSettingsAsync();
        }
    }

    /// <summary>
    /// 示す文面を組み立てる: 説明（なければ汎用の一文）、エラーコード、場面に応じた補足。
    /// </summary>
    public static string BuildMessage(int? errorCode, string? message, JvLinkErrorContext context)
    {
        // A null, empty or whitespace-only message is replaced by the generic sentence; any other
        // message is trimmed.
        var text = string.IsNullOrWhiteSpace(message) ? "JV-Link でエラーが発生しました。" : message.Trim();
        if (errorCode is { } code)
        {
            // Example: code −301 with " 認証エラー " gives "認証エラー" followed by a newline and "(エラーコード:
            // -301)".
            text += $"\n(エラーコード: {code})";
        }

        // The Runtime context, like any other unlisted value, adds no hint.
        return context switch
        {
            JvLinkErrorContext.Startup => text + "\n\nJV-Link を使う機能は利用できません。",
            JvLinkErrorContext.StartupWithUsageLimits => text + "\n\nJV-Link を使う機能は利用できません。保存済みのデータは引き続き閲覧できます。",
            _ => text,
        };
    }

    // -301..-399: authentication and usage-key errors, which the user fixes in the JV-Link settings.
    private static bool IsSettingsError(int? errorCode) => errorCode is <= -301 and >= -399;
}
