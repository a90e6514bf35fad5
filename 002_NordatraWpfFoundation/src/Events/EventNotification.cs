/*
 * Wraps a raw notification's event type and key, and derives from the type alone the record kind
 * and whether the target is a meeting. GetPrimaryKeys returns the whole key as the single primary
 * key, but only when the key is non-empty and the requested kind equals the derived kind.
 */
using System;
using System.Collections.Generic;
using JvLinkWrapper.Protocol;

namespace Nordatra.WpfFoundation.Events;

/// <summary>
/// JV-Link から届いたイベント通知 1 件。<see cref="Key"/> は通知されたレコードの主キー
/// （先頭がレース ID または開催 ID）。
/// </summary>
public sealed class EventNotification
{
    public EventNotification(EventType eventType, string key)
    {
        EventType = eventType;
        // A null key is stored as empty, so callers can slice Key without null checks.
        Key = key ?? string.Empty;
    }

    public EventType EventType { get; }

    /// <summary>通知のキー（そのまま）。</summary>
    public string Key { get; }

    /// <summary>通知されたレコードの種別（WH・JC・AV など）。種別が分からなければ空文字。</summary>
    public string RecordType => RecordTypeOf(EventType);

    /// <summary>対象がレースでなく開催単位の通知（天候馬場状態）なら true。</summary>
    public bool IsMeetingEvent => EventType == EventType.CourseAnnounced;

    /// <summary>通知されたレコードの主キー（<paramref name="recordType"/> の種別に一致するものだけ）。</summary>
    public IReadOnlyList<string> GetPrimaryKeys(string recordType)
        => Key.Length > 0 && string.Equals(RecordType, recordType, StringComparison.Ordinal)
            ? new[] { Key }
            : Array.Empty<string>();

    /// <summary>
    /// Unlisted event types get an empty record kind.
    /// </summary>
    private static string RecordTypeOf(EventType eventType) => eventType switch
    {
        EventType.PayoutAnnounced => "HR",
        EventType.WeightAnnounced => "WH",
        EventType.ScheduleAnnounced => "JC",
        EventType.CourseAnnounced => "WE",
        EventType.ChangePerformanceAnnounced => "CC",
        EventType.MeetingAnnounced => "AV",
        EventType.StartTimeChange => "TC",
        _ => string.Empty,
    };
}
