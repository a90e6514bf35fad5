using Nordatra.WpfFoundation.Services;

namespace GalreMex.Services;

/// <summary>
/// JV-Link COM を利用できるかどうかと、利用できない場合の通知内容を提供する。
/// </summary>
public interface IJvLinkAvailability
{
    /// <summary>
    /// When false, UnavailableNotice holds what to show the user.
    /// </summary>
    bool IsAvailable { get; }
    JvLinkUnavailableNotice UnavailableNotice { get; }
}
