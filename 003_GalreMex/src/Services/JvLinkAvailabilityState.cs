/*
 * Holds whether JV-Link resolved at startup and, if it did not, the notice to show.
 * UnavailableNotice hides any stored notice once the state is available.
 */
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Services;

/// <summary>
/// 起動時の JV-Link 解決結果を保持する既定実装。
/// 起動後は両フラグとも変化しない前提のため、揮発性フィールドへの代入原子性だけで足りる。
/// </summary>
public sealed class JvLinkAvailabilityState : IJvLinkAvailability
{
    private volatile bool _isAvailable;
    private volatile JvLinkUnavailableNotice? _unavailableNotice;

    /// <summary>JV-Link の起動時解決結果。</summary>
    public bool IsAvailable => _isAvailable;

    /// <summary>利用不可時に設定される通知状態。</summary>
    public JvLinkUnavailableNotice? UnavailableNotice =>
        _isAvailable ? null : _unavailableNotice;

    /// <summary>利用可能を記録し、古い通知状態を残さない。</summary>
    public void MarkAvailable()
    {
        _unavailableNotice = null;
        _isAvailable = true;
    }

    /// <summary>利用不可時の通知状態を記録する。</summary>
    public void MarkUnavailable(JvLinkUnavailableNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Leaves the availability flag unchanged, so after MarkAvailable the stored notice is
        // never returned.
        _unavailableNotice = notice;
    }

    /// <summary>利用可能状態を作る。</summary>
    public static JvLinkAvailabilityState Available()
    {
        // A new instance starts with the flag false and no notice; Unavailable returns exactly
        // that state.
        var state = new JvLinkAvailabilityState();
        state.MarkAvailable();
        return state;
    }

    /// <summary>利用不可状態を作る。</summary>
    public static JvLinkAvailabilityState Unavailable() => new();
}
