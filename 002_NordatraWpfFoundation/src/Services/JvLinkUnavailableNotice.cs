using JvLinkWrapper.Contracts.Utils;

namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// 起動時に JV-Link を利用できなかったときの通知内容。
/// </summary>
public sealed class JvLinkUnavailableNotice
{
    public JvLinkUnavailableNotice(int? errorCode, string reason)
    {
        ErrorCode = errorCode;
        Reason = reason ?? string.Empty;
    }

    /// <summary>JV-Link の戻り値（コードが無い失敗は null）。</summary>
    public int? ErrorCode { get; }

    /// <summary>利用者に示す理由。</summary>
    public string Reason { get; }

    /// <summary>
    /// JV-Link の設定画面から対処できるか: エラーコードがあり、JV-Link 自体は入っている場合。
    /// </summary>
    public bool CanOpenSettings => ErrorCode is { } code && code != ErrorCodes.NotInstalled;
}
