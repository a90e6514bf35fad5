/*
 * Stores per-user preferences: a switch for non-critical update notices, and the time each
 * announcement id (compared ordinally) was last read.
 */
namespace GalreMex.Services.Announcements;

public sealed class AnnouncementSettings
{
    public bool ShowUpdateAnnouncements { get; set; } = true;

    public Dictionary<string, AnnouncementDisplayState> States { get; set; } = new(StringComparer.Ordinal);
}

public sealed class AnnouncementDisplayState
{
    public DateTimeOffset? ReadAt { get; set; }
}

/// <summary>安全なHTTPS URLと表示ラベルの組。</summary>
public sealed class AnnouncementAction
{
    public string Label { get; init; } = string.Empty;

    public Uri Url { get; init; } = null!;
}
