/*
 * Adapts event-source notifications into display records for the event list, attaching race data
 * read from the race database. Subscription start is skipped when an availability object reports
 * the link as unavailable. For each notification, BuildEventDisplayInfo validates the target ID
 * and then loads event data that depends on the event type. For jockey changes and scratches,
 * FilterToAnnounced narrows the loaded rows to those whose IDs appear among the notification's
 * primary keys. Any invalid ID or construction failure yields null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol;
using JvLinkWrapper.Protocol.Messages;
using Nordatra.WpfFoundation.Events;
using Serilog;

namespace GalreMex.Services.Events;

public class EventService : EventServiceBase
{
    private readonly IRaceDbQuery _dbQuery;
    private readonly IJvLinkAvailability? _jvLinkAvailability;

    public EventService(IJvLinkEventSource eventSource, IRaceDbQuery dbQuery, IJvLinkAvailability? jvLinkAvailability = null) : base(eventSource)
    {
        // The database query is required. Availability is optional.
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _jvLinkAvailability = jvLinkAvailability;
    }

    /// <inheritdoc />
    /// <remarks>
    /// JV-Link を利用できない環境ではイベント購読を開始しない。
    /// </remarks>
    public override Task StartWithoutFilterAsync()
    {
        // JV-Link が初期化されていない環境では本体の購読を開始しない。
        if (_jvLinkAvailability is { IsAvailable: false })
        {
            Log.Warning("[EventService] JV-Link が初期化されていないためイベント購読を開始しません (#2230)");
            return Task.CompletedTask;
        }
        // When no availability object was supplied, the pattern above does not match, so
        // subscription proceeds.
        return base.StartWithoutFilterAsync();
    }

    protected override EventDisplayInfo? BuildEventDisplayInfo(EventNotification notification, string targetId)
    {
        // CourseAnnounced targets are validated as meeting IDs. Every other event type is
        // validated as a race ID.
        var isMeetingEvent = notification.EventType == EventType.CourseAnnounced;

        // イベント情報を構築する前に対象 ID の形式を検証する。
        if (!(isMeetingEvent ? IsValidMeetingId(targetId) : IsValidRaceId(targetId)))
        {
            Log.Warning("EventService: 不正な対象 ID のためイベントをスキップ: EventType={EventType}, TargetId={TargetId}", notification.EventType, targetId);
            return null;
        }

        // The try covers the data queries and race-info building inside the initializer. Their
        // exceptions are logged, and null is returned.
        try
        {
            // ReceivedAt is the local time when this record is built, not a time carried by the
            // notification.
            return new EventDisplayInfo
            {
                EventType = notification.EventType,
                Title = EventDisplayInfo.GetTitle(notification.EventType),
                ReceivedAt = DateTime.Now,
                RaceId = targetId,
                EventData = GetEventData(notification, targetId),
                RaceInfo = BuildBasicRaceInfo(targetId, notification.EventType),
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "EventService: イベント情報の構築に失敗: EventType={EventType}, TargetId={TargetId}", notification.EventType, targetId);
            return null;
        }
    }

    /// <summary>
    /// イベントデータを取得
    /// </summary>
    private object? GetEventData(EventNotification notification, string targetId)
    {
        // 騎手変更・出走取消は、今回の通知の主キーに一致する行だけに絞り込んで渡す。
        return notification.EventType switch
        {
            // 馬体重・増減発表
            EventType.WeightAnnounced => _dbQuery.GetHorseWeightsByRaceIdAsync(targetId, CancellationToken.None).GetAwaiter().GetResult(),
            // 変更事項あり通知(騎手変更通知)。対象は JvLinkWrapper.Models.JC
            EventType.ScheduleAnnounced => FilterToAnnounced(_dbQuery.GetJockeyChangesByRaceIdAsync(targetId, CancellationToken.None).GetAwaiter().GetResult(), notification, "JC", targetId),
            // 天候馬場状態通知
            EventType.CourseAnnounced => _dbQuery.GetEffectiveWeatherByRaceIdAsync(targetId, CancellationToken.None).GetAwaiter().GetResult(),
            // 変更事項あり通知
            EventType.ChangePerformanceAnnounced => _dbQuery.GetLatestCourseChangeByRaceIdAsync(targetId, CancellationToken.None).GetAwaiter().GetResult(),
            // 変更事項あり通知(出走取消通知)。対象は JvLinkWrapper.Models.AV
            EventType.MeetingAnnounced => FilterToAnnounced(_dbQuery.GetScratchesByRaceIdAsync(targetId, CancellationToken.None).GetAwaiter().GetResult(), notification, "AV", targetId),
            _ => null,
        };
    }

    /// <summary>
    /// 告知レコード種別 (今回の変更) に含まれていた行だけに絞り込む。
    /// </summary>
    /// <remarks>
    /// 今回の通知の主キーのうち RaceId で始まるものと Id が一致する行だけを残す。
    /// 主キーが得られない場合や、一致する行が 1 件も無い場合は絞り込まずに元の行を返す。
    /// </remarks>
    private static IReadOnlyList<T> FilterToAnnounced<T>(IReadOnlyList<T> rows, EventNotification notification, string recordType, string raceId)
        where T : JvLinkWrapper.Models.IHasId
    {
        // A null row list comes back as an empty array, and an empty list comes back unchanged.
        if (rows == null || rows.Count == 0)
        {
            return rows ?? Array.Empty<T>();
        }

        var announcedKeys = new HashSet<string>(StringComparer.Ordinal);
        // Only non-empty keys that start with the race ID are kept. For race "X", keys "X01",
        // "Y02" and "" leave just "X01".
        foreach (var key in GetPrimaryKeys(notification, recordType))
        {
            if (!string.IsNullOrEmpty(key) && key.StartsWith(raceId, StringComparison.Ordinal))
            {
                announcedKeys.Add(key);
            }
        }

        // With no usable keys there is nothing to match against, so all rows are returned.
        if (announcedKeys.Count == 0)
        {
            return rows;
        }

        // Rows with a null Id can never match. The HashSet makes each row check a constant-time
        // lookup with ordinal comparison.
        var matched = rows.Where(r => r.Id != null && announcedKeys.Contains(r.Id)).ToList();
        // If the keys match none of the rows, all rows are returned rather than an empty list, so
        // the description still has something to show.
        if (matched.Count == 0)
        {
            Log.Debug("EventService: 今回の主キーに一致する {RecordType} レコードが無いため絞り込みを行いません (#1665): RaceId={RaceId}, RowCount={RowCount}, AnnouncedKeyCount={AnnouncedKeyCount}", recordType, raceId, rows.Count, announcedKeys.Count);
            return rows;
        }

        return matched;
    }
}
