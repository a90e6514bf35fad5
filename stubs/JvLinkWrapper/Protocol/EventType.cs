// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
namespace JvLinkWrapper.Protocol;

/// <summary>JV-Link のイベント通知の種別 (JVWatchEvent)。</summary>
public enum EventType
{
    Unknown = 0,
    /// <summary>払戻確定。</summary>
    PayoutAnnounced,
    /// <summary>馬体重発表。</summary>
    WeightAnnounced,
    /// <summary>騎手変更（変更事項あり通知）。</summary>
    ScheduleAnnounced,
    /// <summary>天候馬場状態変更。</summary>
    CourseAnnounced,
    /// <summary>コース変更（変更事項あり通知）。</summary>
    ChangePerformanceAnnounced,
    /// <summary>出走取消・競走除外（変更事項あり通知）。</summary>
    MeetingAnnounced,
    /// <summary>発走時刻変更。</summary>
    StartTimeChange,
    // 表示分類用の別名（同じ通知を指す）
    WeightAnnouncement = WeightAnnounced,
    JockeyChange = ScheduleAnnounced,
    WeatherChange = CourseAnnounced,
    CourseChange = ChangePerformanceAnnounced,
    ScratchCancel = MeetingAnnounced,
}
