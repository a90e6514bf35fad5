/*
 * Sorts event types into the two prediction categories and gives each category a display label.
 * Weight announcements are Information. Schedule, course, change-performance and meeting
 * announcements are Change. Every other type has no category.
 */
using System;

namespace GalreMex.Services.Events;

public static class PredictionEventCategories
{
    public static bool TryResolve(JvLinkWrapper.Protocol.EventType eventType, out PredictionEventCategory category)
    {
        if (eventType == JvLinkWrapper.Protocol.EventType.WeightAnnounced)
        {
            category = PredictionEventCategory.Information;
            return true;
        }

        if (eventType is JvLinkWrapper.Protocol.EventType.ScheduleAnnounced or
            JvLinkWrapper.Protocol.EventType.CourseAnnounced or
            JvLinkWrapper.Protocol.EventType.ChangePerformanceAnnounced or
            JvLinkWrapper.Protocol.EventType.MeetingAnnounced)
        {
            category = PredictionEventCategory.Change;
            return true;
        }

        // The out value is set only because C# requires it. Callers must rely on the false return,
        // not on this Change value.
        category = PredictionEventCategory.Change;
        return false;
    }

    public static PredictionEventCategory Resolve(JvLinkWrapper.Protocol.EventType eventType)
    {
        // This is the throwing form of TryResolve. Any type outside the five listed ones raises
        // ArgumentOutOfRangeException.
        return TryResolve(eventType, out var category)
            ? category
            : throw new ArgumentOutOfRangeException(nameof(eventType), eventType, "予測に関係しないイベントには分類がありません。");
    }

    public static string ToLabel(this PredictionEventCategory category)
    {
        // Unlisted enum values fall back to their enum name.
        return category switch
        {
            PredictionEventCategory.Change => "変更",
            PredictionEventCategory.Information => "情報",
            _ => category.ToString(),
        };
    }
}
