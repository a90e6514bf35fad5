/*
 * Collects prediction-relevant events for same-day predictions into PendingEvents and raises
 * PredictionEventReceived for each one. StartAsync attaches OnEventReceived to the event service
 * and then starts it. StopAsync and Dispose detach the handler. Incoming events are filtered by
 * category and converted into PredictionEventInfo with a one-line description built from the event
 * data. They are then added through the dispatcher. Consumers remove handled events with
 * RemovePendingEvents or ClearPendingEvents.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using JvLinkWrapper.Contracts.Utils;
using Nordatra.WpfFoundation.Events;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.Services.Events;

/// <summary>
/// 当日予想で使用するイベント処理
/// </summary>
public class PredictionEventHandler : IDisposable
{
    private readonly IEventService _eventService;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// This guards Dispose so a second call does nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 当日予想対象のイベント
    /// </summary>
    public ObservableCollection<PredictionEventInfo> PendingEvents { get; } = new();

    /// <summary>
    /// 新しいイベントを受信したときに発生するイベント
    /// </summary>
    public event EventHandler<PredictionEventInfo>? PredictionEventReceived;

    /// <summary>
    /// 当日予想対象のイベントがあるかどうか
    /// </summary>
    public bool HasPendingEvents => PendingEvents.Count > 0;

    /// <summary>
    /// 監視中かどうか
    /// </summary>
    public bool IsSubscribed => _eventService.IsSubscribed;

    public PredictionEventHandler(IEventService eventService, IDispatcher dispatcher)
    {
        _eventService = eventService ?? throw new ArgumentNullException(nameof(eventService));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>
    /// イベント監視を開始
    /// </summary>
    public async Task StartAsync()
    {
        // The handler is attached before starting, so events raised as soon as the service starts
        // reach OnEventReceived.
        _eventService.EventReceived += OnEventReceived;
        await _eventService.StartWithoutFilterAsync();
        // The service can return without subscribing, for example when the link is reported
        // unavailable. This check logs that outcome instead of assuming success.
        if (_eventService.IsSubscribed)
        {
            Log.Information("PredictionEventHandler: イベント監視を開始しました");
        }
        else
        {
            // JV-Link を利用できず購読されなかった場合を記録する。
            Log.Warning("PredictionEventHandler: イベント監視は開始されませんでした (JV-Link を利用できません)");
        }
    }

    /// <summary>
    /// イベント監視を停止
    /// </summary>
    public async Task StopAsync()
    {
        // The handler is detached before the service stops, so nothing is added while it shuts
        // down.
        _eventService.EventReceived -= OnEventReceived;
        await _eventService.StopAsync();
        Log.Information("PredictionEventHandler: イベント監視を停止しました");
    }

    private void OnEventReceived(object? sender, EventDisplayInfo e)
    {
        if (!PredictionEventCategories.TryResolve(e.EventType, out _))
        {
            // 予測に影響しないイベントは当日イベントに混ぜない。
            Log.Debug("PredictionEventHandler: 予測に影響しないイベントをスキップ: {EventType}", e.EventType);
            return;
        }

        // The info is built on the thread that raised the event. Only the collection change and
        // the notification go through the dispatcher.
        var eventInfo = BuildEventInfo(e);
        if (eventInfo != null)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // The item is added before the event is raised, so subscribers already find it in
                // PendingEvents.
                PendingEvents.Add(eventInfo);
                Log.Information("PredictionEventHandler: 当日イベントを追加: [{Category}] {Description}", eventInfo.CategoryLabel, eventInfo.Description);
                PredictionEventReceived?.Invoke(this, eventInfo);
            });
        }
    }

    private PredictionEventInfo? BuildEventInfo(EventDisplayInfo displayInfo)
    {
        try
        {
            // The constructor resolves the category and throws for unclassified types.
            // OnEventReceived has already filtered those out, and any exception here is caught
            // below and turns into null.
            return new PredictionEventInfo(displayInfo.EventType)
            {
                RaceId = displayInfo.RaceId,
                RaceInfo = displayInfo.RaceInfo,
                ReceivedAt = displayInfo.ReceivedAt,
                Description = BuildDescription(displayInfo),
                HorseWeights = displayInfo.EventType == JvLinkWrapper.Protocol.EventType.WeightAnnounced
                    ? displayInfo.EventData as JvLinkWrapper.Models.WH
                    : null
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PredictionEventHandler: 当日イベント情報の構築に失敗");
            return null;
        }
    }

    /// <summary>
    /// Each change type has its own builder that reads the typed EventData. Weight announcements
    /// get a fixed text, and the raw data is kept separately in HorseWeights.
    /// </summary>
    private string BuildDescription(EventDisplayInfo displayInfo)
    {
        var info = displayInfo.RaceInfo;
        return displayInfo.EventType switch
        {
            JvLinkWrapper.Protocol.EventType.ScheduleAnnounced => BuildJockeyChangeDescription(info, displayInfo.EventData),
            JvLinkWrapper.Protocol.EventType.CourseAnnounced => BuildWeatherDescription(info, displayInfo.EventData),
            JvLinkWrapper.Protocol.EventType.ChangePerformanceAnnounced => BuildCourseChangeDescription(info, displayInfo.EventData),
            JvLinkWrapper.Protocol.EventType.MeetingAnnounced => BuildScratchDescription(info, displayInfo.EventData),
            JvLinkWrapper.Protocol.EventType.WeightAnnounced => $"{info}: 馬体重発表",
            _ => $"{info}: {displayInfo.Title}"
        };
    }

    private string BuildJockeyChangeDescription(string raceInfo, object? eventData)
    {
        // Only the first row is described in detail. The rest are counted in the suffix, so 3 rows
        // end in " ほか2件".
        if (eventData is IEnumerable<JvLinkWrapper.Models.JC> changes)
        {
            var list = changes as IReadOnlyList<JvLinkWrapper.Models.JC> ?? changes.ToList();
            var change = list.FirstOrDefault();
            if (change != null)
            {
                // A missing previous jockey shows as "?", and a missing new one as "未定".
                var before = change.KishuNameBefore?.Trim() ?? "?";
                var after = change.KishuName?.Trim() ?? "未定";
                return $"{raceInfo} {change.Umaban}番 騎手変更: {before}→{after}{BuildOthersSuffix(list.Count)}";
            }
        }
        return $"{raceInfo}: 騎手変更";
    }

    private static string BuildOthersSuffix(int totalCount)
    {
        // With a total of 1 or less, no suffix is added.
        return totalCount > 1 ? $" ほか{totalCount - 1}件" : string.Empty;
    }

    private string BuildWeatherDescription(string raceInfo, object? eventData)
    {
        // Only an exact three-string tuple is understood. Any other data falls back to the generic
        // text.
        if (eventData is ValueTuple<string, string, string> condition)
        {
            var (weather, shibaCond, dirtCond) = condition;
            var parts = new List<string>();
            AddIfSet(parts, "天候", JvCodeConverter.GetWeatherName(weather));
            AddIfSet(parts, "芝", JvCodeConverter.GetBabaCondition(shibaCond));
            AddIfSet(parts, "ダ", JvCodeConverter.GetBabaCondition(dirtCond));

            // If every converted value is "--", the generic text is used instead of an empty list.
            if (parts.Count > 0)
            {
                return $"{raceInfo} 馬場状態変更: " + string.Join(", ", parts);
            }
        }
        return $"{raceInfo}: 天候・馬場状態変更";
    }

    private static void AddIfSet(List<string> parts, string label, string displayText)
    {
        // Converted values equal to "--" are left out of the description.
        if (displayText != "--") parts.Add($"{label}:{displayText}");
    }

    private string BuildCourseChangeDescription(string raceInfo, object? eventData)
    {
        // Either distance can be null. It then shows as "?", giving for example "?m→1600m".
        if (eventData is JvLinkWrapper.Models.CC cc)
        {
            var before = cc.KyoriBefore ?? "?";
            var after = cc.Kyori ?? "?";
            return $"{raceInfo} コース変更: {before}m→{after}m";
        }
        return $"{raceInfo}: コース変更";
    }

    private string BuildScratchDescription(string raceInfo, object? eventData)
    {
        if (eventData is IEnumerable<JvLinkWrapper.Models.AV> scratches)
        {
            var list = scratches as IReadOnlyList<JvLinkWrapper.Models.AV> ?? scratches.ToList();
            var scratch = list.FirstOrDefault();
            if (scratch != null)
            {
                var horseName = scratch.BaName?.Trim() ?? "?";
                var reason = GetJiyuName(scratch.JiyuKubun);
                // A DataKubun of "1" is shown as 出走取消, and any other value as 競走除外.
                var type = scratch.DataKubun == "1" ? "出走取消" : "競走除外";
                return $"{raceInfo} {scratch.Umaban}番 {horseName} {type}({reason}){BuildOthersSuffix(list.Count)}";
            }
        }
        return $"{raceInfo}: 出走取消・競走除外";
    }

    private string GetJiyuName(string jiyuKubun)
    {
        // An unlisted code gives an empty reason, so the text ends in "()".
        return jiyuKubun switch
        {
            "001" => "疾病",
            "002" => "事故",
            "003" => "その他",
            _ => ""
        };
    }

    /// <summary>
    /// 当日イベントをクリア
    /// </summary>
    public void ClearPendingEvents()
    {
        PendingEvents.Clear();
        Log.Debug("PredictionEventHandler: 当日イベントをクリアしました");
    }

    /// <summary>
    /// 指定したイベントを当日イベント一覧から消化する。
    /// <para>
    /// PredictionEventInfo は Equals を上書きしていないため、参照等価で照合する。
    /// </para>
    /// </summary>
    /// <returns>取り除いた件数。</returns>
    public int RemovePendingEvents(IEnumerable<PredictionEventInfo> events)
    {
        // A null sequence removes nothing and returns 0.
        if (events == null)
        {
            return 0;
        }

        var removed = 0;
        foreach (var e in events)
        {
            // Remove matches by reference. Passing the same instance twice counts it once, because
            // the second Remove returns false.
            if (e != null && PendingEvents.Remove(e))
            {
                removed++;
                // 取り除いたものだけを記録する。
                Log.Information("PredictionEventHandler: 当日イベントを消化: RaceId={RaceId}, EventType={EventType}, Category={Category}, Description={Description}", e.RaceId, e.EventType, e.CategoryLabel, e.Description);
            }
        }

        if (removed > 0)
        {
            Log.Debug("PredictionEventHandler: 当日イベントを消化しました: Count={Count}", removed);
        }

        return removed;
    }

    /// <summary>
    /// This only detaches the handler and does not stop the event service. Later calls are no-ops.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _eventService.EventReceived -= OnEventReceived;
            _disposed = true;
        }
    }
}

/// <summary>
/// 当日予想対象のイベント情報
/// </summary>
public class PredictionEventInfo
{
    public string RaceId { get; set; } = string.Empty;
    public string RaceInfo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Construction throws for event types that PredictionEventCategories cannot classify. The
    /// category is fixed here and cannot change later.
    /// </summary>
    public PredictionEventInfo(JvLinkWrapper.Protocol.EventType eventType)
    {
        EventType = eventType;
        Category = PredictionEventCategories.Resolve(eventType);
    }

    public JvLinkWrapper.Protocol.EventType EventType { get; }
    public PredictionEventCategory Category { get; }
    public string CategoryLabel => PredictionEventCategories.ToLabel(Category);
    public DateTime ReceivedAt { get; set; }
    /// <summary>
    /// This is set only for weight announcements whose data is a WH. It is null otherwise.
    /// </summary>
    public JvLinkWrapper.Models.WH? HorseWeights { get; set; }

    /// <summary>受信時刻の表示用文字列 (HH:mm:ss)</summary>
    public string ReceivedAtDisplay => ReceivedAt.ToString("HH:mm:ss");

    /// <summary>説明文に受信時刻を付加した表示用文字列</summary>
    public string DescriptionWithTime => $"[{ReceivedAtDisplay}] [{CategoryLabel}] {Description}";
}
