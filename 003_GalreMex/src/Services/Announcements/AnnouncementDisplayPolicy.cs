/*
 * Decides from the stored per-id state whether an announcement is shown. It also records a
 * dismissal into that same state, so the next ShouldDisplay call sees it.
 */
namespace GalreMex.Services.Announcements;

public static class AnnouncementDisplayPolicy
{
    public static bool ShouldDisplay(
        Announcement announcement,
        AnnouncementSettings settings,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(announcement);
        ArgumentNullException.ThrowIfNull(settings);

        // Critical notices ignore both the update switch and any read record.
        if (announcement.Critical)
        {
            return true;
        }

        if (announcement.Type == AnnouncementType.Update && !settings.ShowUpdateAnnouncements)
        {
            return false;
        }

        settings.States ??= new Dictionary<string, AnnouncementDisplayState>(StringComparer.Ordinal);
        if (!settings.States.TryGetValue(announcement.Id, out var state) || state is null)
        {
            return true;
        }

        if (!state.ReadAt.HasValue)
        {
            return true;
        }

        // A campaign stays hidden once it has been read.
        if (announcement.Type == AnnouncementType.Campaign)
        {
            return false;
        }

        var snoozeDays = announcement.SnoozeDays ?? 0;
        // An update read at noon with SnoozeDays 3 reappears from noon three days later. A read
        // time later than now keeps it hidden, and a null SnoozeDays counts as 0.
        return now >= state.ReadAt.Value && (now - state.ReadAt.Value).TotalDays >= snoozeDays;
    }

    /// <summary>閲覧または解除を記録する。</summary>
    public static void RecordDismissal(Announcement announcement, AnnouncementSettings settings, DateTimeOffset now, bool neverShow)
    {
        ArgumentNullException.ThrowIfNull(announcement);
        ArgumentNullException.ThrowIfNull(settings);

        settings.States ??= new Dictionary<string, AnnouncementDisplayState>(StringComparer.Ordinal);
        // This overwrites any earlier read time. neverShow only affects update notices.
        settings.States[announcement.Id] = new AnnouncementDisplayState { ReadAt = now };

        if (announcement.Type == AnnouncementType.Update && neverShow)
        {
            settings.ShowUpdateAnnouncements = false;
        }
    }
}
