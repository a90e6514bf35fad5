/*
 * Holds one parsed announcement with its type, text, optional action, time window, target
 * audience, version bounds and snooze period. Every property is init-only, so an instance cannot
 * change after it is built.
 */
namespace GalreMex.Services.Announcements;

public sealed class Announcement
{
    public string Id { get; init; } = string.Empty;

    public AnnouncementType Type { get; init; }

    public bool Critical { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public AnnouncementAction? Action { get; init; }

    public DateTimeOffset StartsAt { get; init; }

    public DateTimeOffset? EndsAt { get; init; }

    public IReadOnlyList<string> TargetApps { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> TargetPlans { get; init; } = Array.Empty<string>();

    public NumericAppVersion? MinAppVersion { get; init; }

    /// <summary>
    /// The bound is exclusive: an app exactly at this version no longer matches.
    /// </summary>
    public NumericAppVersion? MaxAppVersionExclusive { get; init; }

    public NumericAppVersion? TargetVersion { get; init; }

    public int? SnoozeDays { get; init; }
}
