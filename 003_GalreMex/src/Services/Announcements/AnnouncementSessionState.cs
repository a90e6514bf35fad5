/*
 * Adds per-session memory for critical announcements on top of AnnouncementDisplayPolicy.
 */
using System.Collections.Generic;

namespace GalreMex.Services.Announcements;

/// <summary>
/// 1 アプリケーションセッション内のお知らせ抑止状態。重要のみ再起動前の再掲を避ける。
/// </summary>
public sealed class AnnouncementSessionState
{
    private readonly HashSet<string> _dismissedCriticalIds = new(StringComparer.Ordinal);

    public bool ShouldDisplay(Announcement announcement, AnnouncementSettings settings, DateTimeOffset now)
    {
        return !_dismissedCriticalIds.Contains(announcement.Id)
            && AnnouncementDisplayPolicy.ShouldDisplay(announcement, settings, now);
    }

    public void RecordDismissal(Announcement announcement, AnnouncementSettings settings, DateTimeOffset now, bool neverShow)
    {
        AnnouncementDisplayPolicy.RecordDismissal(announcement, settings, now, neverShow);
        // A dismissed critical announcement is hidden by Id for the rest of this instance's
        // lifetime, whatever the policy decides; non-critical ones rely on the policy alone.
        if (announcement.Critical)
        {
            _dismissedCriticalIds.Add(announcement.Id);
        }
    }
}
