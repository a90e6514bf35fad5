/*
 * Subscribes to a JV-Link event source and turns each raw notification into display data. The key
 * is cut to a race or meeting ID and handed to the derived class's BuildEventDisplayInfo, and any
 * non-null result is raised again as EventReceived. A lock guards the subscribed flag and the
 * handler wiring, so Start and Stop each act at most once per subscription. The ID checks and the
 * short "date course race" label are helpers for derived classes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using JvLinkWrapper.Protocol;
using JvLinkWrapper.Protocol.Messages;
using Serilog;

namespace Nordatra.WpfFoundation.Events;

/// <summary>
/// <see cref="IEventService"/> の共通部分: 通知元の購読、通知から対象 ID を取り出すこと、ID の形式の検査。
/// 表示用の情報の組み立てはアプリ側（派生クラス）が担う。
/// </summary>
public abstract class EventServiceBase : IEventService
{
    private const int RaceIdLength = 16;    // yyyyMMdd + 場 + 回 + 日 + R
    private const int MeetingIdLength = 14; // yyyyMMdd + 場 + 回 + 日

    private static readonly IReadOnlyDictionary<string, string> CourseNames = new Dictionary<string, string>
    {
        ["01"] = "札幌", ["02"] = "函館", ["03"] = "福島", ["04"] = "新潟", ["05"] = "東京",
        ["06"] = "中山", ["07"] = "中京", ["08"] = "京都", ["09"] = "阪神", ["10"] = "小倉",
    };

    private readonly IJvLinkEventSource _eventSource;
    /// <summary>
    /// Serializes changes to IsSubscribed together with adding or removing the handler.
    /// </summary>
    private readonly object _gate = new();

    protected EventServiceBase(IJvLinkEventSource eventSource)
    {
        _eventSource = eventSource ?? throw new ArgumentNullException(nameof(eventSource));
    }

    /// <inheritdoc />
    public event EventHandler<EventDisplayInfo>? EventReceived;

    /// <inheritdoc />
    public bool IsSubscribed { get; private set; }

    /// <inheritdoc />
    public virtual async Task StartWithoutFilterAsync()
    {
        lock (_gate)
        {
            if (IsSubscribed)
            {
                return;
            }

            // The handler is attached before StartAsync, so notifications that arrive right after
            // the start already have a handler.
            _eventSource.EventReceived += OnSourceEventReceived;
            IsSubscribed = true;
        }

        try
        {
            // Awaited outside the lock; a failure is logged and undone by unsubscribing and is not
            // rethrown, so callers see it only as IsSubscribed turning false.
            await _eventSource.StartAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "JV-Link のイベント購読を開始できませんでした");
            Unsubscribe();
        }
    }

    /// <inheritdoc />
    public virtual async Task StopAsync()
    {
        // Only the call that actually flips IsSubscribed from true goes on to stop the source, so
        // repeated StopAsync calls do nothing.
        if (!Unsubscribe())
        {
            return;
        }

        try
        {
            await _eventSource.StopAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "JV-Link のイベント購読を止める際にエラーが発生しました");
        }
    }

    /// <summary>
    /// 通知 1 件を表示用の情報にする。対象 ID はレース ID（天候馬場状態は開催 ID）。作れなければ null（その通知は捨てる）。
    /// </summary>
    protected abstract EventDisplayInfo? BuildEventDisplayInfo(EventNotification notification, string targetId);

    /// <summary>レース ID（16 桁の数字、先頭 8 桁が日付）なら true。</summary>
    protected static bool IsValidRaceId(string? id) => IsDigitsWithDate(id, RaceIdLength);

    /// <summary>開催 ID（14 桁の数字、先頭 8 桁が日付）なら true。</summary>
    protected static bool IsValidMeetingId(string? id) => IsDigitsWithDate(id, MeetingIdLength);

    /// <summary>通知されたレコードのうち <paramref name="recordType"/> の主キー。</summary>
    protected static IReadOnlyList<string> GetPrimaryKeys(EventNotification notification, string recordType)
        => notification.GetPrimaryKeys(recordType);

    /// <summary>
    /// 対象 ID の短い表記: レースなら「2024/05/19 東京11R」、開催なら「2024/05/19 東京」。形式外はそのまま返す。
    /// </summary>
    protected static string BuildBasicRaceInfo(string targetId, EventType eventType)
    {
        var isMeeting = eventType == EventType.CourseAnnounced;
        if (!(isMeeting ? IsValidMeetingId(targetId) : IsValidRaceId(targetId)))
        {
            return targetId;
        }

        // Example: "2024051905020811" gives date "2024/05/19", course code "05" (東京) and race
        // "11", so the label is "2024/05/19 東京11R"; a code not in CourseNames appears as 場 plus
        // the code.
        var date = $"{targetId[..4]}/{targetId.Substring(4, 2)}/{targetId.Substring(6, 2)}";
        var courseCode = targetId.Substring(8, 2);
        var course = CourseNames.TryGetValue(courseCode, out var name) ? name : $"場{courseCode}";
        // int.Parse drops the leading zero, so race "01" shows as "1R"; it cannot fail here
        // because the ID was already checked to be all ASCII digits.
        return isMeeting
            ? $"{date} {course}"
            : $"{date} {course}{int.Parse(targetId.Substring(14, 2), CultureInfo.InvariantCulture)}R";
    }

    private void OnSourceEventReceived(object? sender, JvLinkEventArgs e)
    {
        try
        {
            var notification = new EventNotification(e.EventType, e.Key);
            // Weather and track notifications use the 14-digit meeting ID; all others use the
            // 16-digit race ID.
            var length = notification.IsMeetingEvent ? MeetingIdLength : RaceIdLength;
            // The key starts with the race (or meeting) ID; a shorter key is passed whole and rejected by the check.
            var targetId = notification.Key.Length >= length ? notification.Key[..length] : notification.Key;
            var info = BuildEventDisplayInfo(notification, targetId);
            if (info is not null)
            {
                EventReceived?.Invoke(this, info);
            }
        }
        catch (Exception ex)
        {
            // One failing notification must not stop the stream of later ones.
            Log.Error(ex, "イベント通知の処理に失敗しました: EventType={EventType}, Key={Key}", e.EventType, e.Key);
        }
    }

    private bool Unsubscribe()
    {
        lock (_gate)
        {
            if (!IsSubscribed)
            {
                return false;
            }

            _eventSource.EventReceived -= OnSourceEventReceived;
            IsSubscribed = false;
            return true;
        }
    }

    /// <summary>
    /// Checks the length, then that every character is an ASCII digit, then that the first eight
    /// digits form a real calendar date; "20240230…" fails because February 30 does not exist.
    /// </summary>
    private static bool IsDigitsWithDate(string? id, int length)
    {
        if (id is null || id.Length != length)
        {
            return false;
        }

        foreach (var c in id)
        {
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        return DateTime.TryParseExact(id[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }
}
