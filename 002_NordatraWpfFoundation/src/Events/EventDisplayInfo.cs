/*
 * Carries one event notification in ready-to-show form; all properties are init-only, so a built
 * instance does not change, and GetTitle maps each event type to its heading, with a generic
 * heading for any unlisted type.
 */
using System;
using JvLinkWrapper.Protocol;

namespace Nordatra.WpfFoundation.Events;

/// <summary>画面に出す JV-Link イベント通知 1 件（通知の種別・対象・関連データ）。</summary>
public sealed class EventDisplayInfo
{
    public EventType EventType { get; init; }

    /// <summary>種別の見出し（<see cref="GetTitle"/>）。</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Stays at its default unless the builder sets it; nothing here stamps the time.
    /// </summary>
    public DateTime ReceivedAt { get; init; }

    /// <summary>対象のレース ID（天候馬場状態は開催 ID）。</summary>
    public string RaceId { get; init; } = string.Empty;

    /// <summary>通知に関わるレコード（馬体重・騎手変更の行など）。種別ごとに型が違う。</summary>
    public object? EventData { get; init; }

    /// <summary>対象の短い表記（例: 「2024/05/19 東京11R」）。</summary>
    public string RaceInfo { get; init; } = string.Empty;

    /// <summary>種別の見出し。</summary>
    public static string GetTitle(EventType eventType) => eventType switch
    {
        EventType.PayoutAnnounced => "払戻確定",
        EventType.WeightAnnounced => "馬体重発表",
        EventType.ScheduleAnnounced => "騎手変更",
        EventType.CourseAnnounced => "天候馬場状態変更",
        EventType.ChangePerformanceAnnounced => "コース変更",
        EventType.MeetingAnnounced => "出走取消・競走除外",
        EventType.StartTimeChange => "発走時刻変更",
        _ => "イベント通知",
    };
}
