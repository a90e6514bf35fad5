/*
 * Tracks same-day change notifications for the prediction screen and decides which ones to show.
 * EnsureStartedAsync attaches to the event handler and starts it. Each incoming event goes through
 * HandlePredictionEventReceivedAsync. A weight announcement is first tested against the race list
 * filter, a fetched race detail and the stored prediction's weight fingerprint, and it is removed
 * silently when it is resolved. Any other event raises the banner, sets the session status and is
 * prepended to EventLog. The pending collection belongs to the event handler. This class only
 * removes entries from it and then recomputes the warning flag and message through
 * RefreshEventNotificationDisplay.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Infrastructure;
using GalreMex.Services.Events;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Prediction;
using GalreMex.Services.WeeklyPrediction;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 当日変更通知の購読・消化・表示を担う。
/// </summary>
public sealed partial class PredictionNotificationCoordinator(
    PredictionEventHandler? eventHandler,
    IRcvnSyncService sync,
    RaceListManager races,
    PredictionModelSelector models,
    PredictionResultManager results,
    PredictionSessionState session,
    Action onWeightAnnouncement) : ObservableObject, IDisposable
{

    /// <summary>
    /// May be null. In that case PendingEvents yields an empty collection, HasEventHandler is false
    /// and the start, clear and consume methods do nothing.
    /// </summary>
    private readonly PredictionEventHandler? _eventHandler = eventHandler;
    private readonly IRcvnSyncService _rcvnSyncService = sync;
    private readonly RaceListManager RaceList = races;
    private readonly PredictionModelSelector ModelSelector = models;
    private readonly PredictionResultManager Results = results;
    private readonly PredictionSessionState _session = session;
    private readonly Action _onWeightAnnouncement = onWeightAnnouncement;
    private bool _disposed;
    /// <summary>
    /// Records that the PredictionEventReceived handler is attached, so restarts attach it only
    /// once and Dispose detaches it only if it was attached.
    /// </summary>
    private bool _subscribed;
    private bool _started;
    /// <summary>
    /// Serializes EnsureStartedAsync, so concurrent callers cannot interleave their StartAsync and
    /// StopAsync calls.
    /// </summary>
    private readonly SemaphoreSlim _transitionGate = new(1, 1);

    [ObservableProperty]
    private bool _showEventNotification;

    /// <summary>
    /// When this flag changes, the three derived properties are announced as well. When it stays
    /// the same, RefreshEventNotificationDisplay raises the message change itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(EventNotificationMessage),
        nameof(EventNotificationGlyph),
        nameof(EventNotificationActionLabel))]
    private bool _isEventNotificationWarning;

    private const int MaxListedNotificationRaces = 3;
    /// <summary>
    /// For example, 3 races are all listed, while 4 races show the 2 newest plus "ほか2件（全4件）".
    /// </summary>
    private const int RepresentativeNotificationRaces = MaxListedNotificationRaces - 1;
    [ObservableProperty]
    private string _eventLog = string.Empty;
    /// <summary>
    /// EventLog is kept newest-first and trimmed to this many lines.
    /// </summary>
    private const int MaxEventLogLines = 100;

    /// <summary>
    /// 予測イベント監視を開始し、イベント通知を購読する。
    /// </summary>
    public async Task EnsureStartedAsync()
    {
        await _transitionGate.WaitAsync();
        try
        {
            // Returns early when disposed, when there is no handler, or when already started with
            // a live subscription. A started handler whose subscription dropped falls through and
            // is restarted.
            if (_disposed || _eventHandler == null || (_started && _eventHandler.IsSubscribed))
            {
                return;
            }

            // 開始済みでも購読が外れている場合は、一度停止してから開始し直す。
            if (_started)
            {
                await _eventHandler.StopAsync();
                _started = false;
            }

            if (!_subscribed)
            {
                // The listener is attached before StartAsync, so events raised once the handler
                // starts already have a receiver.
                _eventHandler.PredictionEventReceived += OnPredictionEventReceived;
                _subscribed = true;
            }

            // 開始後に購読が確立していなければ停止し、開始に失敗した場合も停止を試みてから例外を再送出する。
            try
            {
                await _eventHandler.StartAsync();
                // Disposal may have happened during the await. A start that did not leave a
                // subscription is stopped, and _started stays false so the next call retries.
                if (_disposed || !_eventHandler.IsSubscribed)
                {
                    await _eventHandler.StopAsync();
                    return;
                }

                _started = true;
            }
            catch
            {
                try
                {
                    await _eventHandler.StopAsync();
                }
                catch (Exception stopEx)
                {
                    // A failure during this cleanup stop is only logged, so the original start
                    // exception is the one rethrown.
                    Serilog.Log.Warning(stopEx, "予測イベント監視の開始失敗後の停止に失敗しました");
                }

                throw;
            }
        }
        finally
        {
            // Released in finally, so a thrown start does not leave the gate held for later
            // callers.
            _transitionGate.Release();
        }
    }

    /// <summary>
    /// 当日変更通知を消去する。<c>EventLog</c>は消去しない。
    /// </summary>
    public void ClearPendingEvents()
    {
        ShowEventNotification = false;
        _eventHandler?.ClearPendingEvents();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before detaching, so handlers still in flight see it after their next await and stop
        // touching state.
        _disposed = true;

        if (_eventHandler != null)
        {
            if (_subscribed)
            {
                _eventHandler.PredictionEventReceived -= OnPredictionEventReceived;
            }
            _eventHandler.Dispose();
        }
    }

    /// <summary>
    /// Rebuilt from PendingEvents on every read. It is not cached.
    /// </summary>
    public string EventNotificationMessage => BuildEventNotificationMessage();

    /// <summary>
    /// 当日変更通知はレース単位で最大3件まで列挙し、超える場合は代表2件と件数を表示する。
    /// 警告時に代表に変更ありのレースが含まれなければ、最も新しい変更ありのレースを含める。
    /// </summary>
    private string BuildEventNotificationMessage()
    {
        // Groups the pending events per race with ordinal keys and summarizes each group. The
        // groups are then ordered by their newest receive time, newest first.
        var races = PendingEvents
            .GroupBy(GetNotificationRaceKey, StringComparer.Ordinal)
            .Select(raceEvents =>
            {
                return new
                {
                    Text = BuildNotificationRaceSummary(raceEvents),
                    LatestReceivedAt = raceEvents.Max(pending => pending.ReceivedAt),
                    HasChange = raceEvents.Any(
                        pending => pending.Category == PredictionEventCategory.Change)
                };
            })
            .OrderByDescending(summary => summary.LatestReceivedAt)
            .ToList();
        if (races.Count == 0)
        {
            return IsEventNotificationWarning
                ? "当日変更情報を受信しました"
                : "馬体重が発表されました。予測を実行できます";
        }

        // Lists every race when there are at most 3. Otherwise only the 2 newest are listed.
        var displayCount = races.Count <= MaxListedNotificationRaces
            ? races.Count
            : RepresentativeNotificationRaces;
        var displayed = races.Take(displayCount).ToList();
        if (races.Count > MaxListedNotificationRaces &&
            IsEventNotificationWarning &&
            !displayed.Any(item => item.HasChange))
        {
            // races is newest-first, so First picks the most recent race with a change. It
            // replaces the last representative, and the list is re-sorted. For example, info-only
            // races A, B, C and a change race D first show A, B, which then become A, D.
            displayed[^1] = races.First(item => item.HasChange);
            displayed = displayed.OrderByDescending(item => item.LatestReceivedAt).ToList();
        }
        var raceList = string.Join(" / ", displayed.Select(item => item.Text));
        if (races.Count > MaxListedNotificationRaces)
        {
            // For example, 5 races with 2 shown append "ほか3件（全5件）".
            raceList += $" / ほか{races.Count - displayCount}件（全{races.Count}件）";
        }
        else if (races.Count > 1)
        {
            // For 2 or 3 races, all of them are listed, so only the total count is appended.
            raceList += $"（{races.Count}件）";
        }

        // Information と Change の混在時は「当日変更あり」を付けて表示する。
        var hasInformation = PendingEvents.Any(pending =>
            pending.Category == PredictionEventCategory.Information);
        // Without a warning, every pending event is Information, so the message just invites
        // running a prediction.
        if (!IsEventNotificationWarning)
        {
            return raceList + "。予測を実行できます";
        }

        return hasInformation
            ? $"未反映情報（当日変更あり）: {raceList}"
            : $"当日変更情報: {raceList}";
    }

    /// <summary>
    /// 同一レース判定のキー。RaceIdが空の場合はRaceInfoを使い、
    /// RaceIdのない別レースを1件にまとめない。
    /// </summary>
    private static string GetNotificationRaceKey(PredictionEventInfo eventInfo)
    {
        var raceId = eventInfo.RaceId?.Trim() ?? string.Empty;
        var raceInfo = eventInfo.RaceInfo?.Trim() ?? string.Empty;
        // Both values are trimmed. Events with no RaceId are grouped by RaceInfo, and events where
        // both are blank share the empty key.
        return string.IsNullOrEmpty(raceId) ? raceInfo : raceId;
    }

    private static string BuildNotificationRaceSummary(
        IGrouping<string, PredictionEventInfo> raceEvents)
    {
        var representative = raceEvents.First();

        // Prefers the race info, then the race id, then a generic label.
        var raceName = !string.IsNullOrWhiteSpace(representative.RaceInfo) ? representative.RaceInfo.Trim() :
            !string.IsNullOrWhiteSpace(representative.RaceId) ? representative.RaceId : "対象レース";

        // Repeated event types collapse to one label, so two jockey changes show a single 騎手変更.
        var changeSummary = string.Join(
            "・",
            raceEvents
                .Select(pending => GetPredictionEventTypeLabel(pending.EventType))
                .Distinct(StringComparer.Ordinal));

        return $"{raceName}: {changeSummary}";
    }

    private static string GetPredictionEventTypeLabel(EventType eventType) => eventType switch
    {
        EventType.JockeyChange => "騎手変更",
        EventType.WeatherChange => "天候・馬場状態変更",
        EventType.CourseChange => "コース変更",
        EventType.ScratchCancel => "出走取消・競走除外",
        EventType.WeightAnnouncement => "馬体重発表",
        _ => eventType.ToString()
    };

    public string EventNotificationGlyph => IsEventNotificationWarning ? "⚠" : "ℹ";

    public string EventNotificationActionLabel => IsEventNotificationWarning ? "再予測" : "予測";

    public ObservableCollection<PredictionEventInfo> PendingEvents =>
        _eventHandler?.PendingEvents ?? [];

    public bool HasEventHandler => _eventHandler != null;

    /// <summary>
    /// The async void event entry point. HandlePredictionEventReceivedAsync catches all exceptions,
    /// so none escape to the raiser.
    /// </summary>
    private async void OnPredictionEventReceived(object? sender, PredictionEventInfo e)
    {
        await HandlePredictionEventReceivedAsync(e);
    }

    public async Task HandlePredictionEventReceivedAsync(PredictionEventInfo e)
    {
        try
        {
            if (_disposed)
            {
                return;
            }

            // A weight announcement that is consumed or suppressed triggers the callback without
            // showing the banner or writing to the log.
            if (e.EventType == EventType.WeightAnnouncement)
            {
                var resolved = await TryConsumeOrSuppressWeightAnnouncementAsync(e);
                if (_disposed)
                {
                    return;
                }
                if (resolved)
                {
                    _onWeightAnnouncement();
                    return;
                }
            }

            if (_disposed)
            {
                return;
            }

            // Reached for every other event and for weight announcements that stay pending.
            ShowEventNotification = true;
            RefreshEventNotificationDisplay();
            _session.StatusMessage = e.Category == PredictionEventCategory.Change
                ? $"当日変更情報を受信: {e.Description}"
                : $"当日情報を受信: {e.Description}";

            var logLine = e.DescriptionWithTime;
            if (string.IsNullOrEmpty(EventLog))
            {
                EventLog = logLine;
            }
            else
            {
                var lines = EventLog.Split('\n');
                // When the log is full, the oldest lines are dropped. With 100 lines, the first 99
                // are kept and the new line is put on top, so the log stays at 100.
                if (lines.Length >= MaxEventLogLines)
                {
                    var truncated = lines.Take(MaxEventLogLines - 1);
                    EventLog = logLine + "\n" + string.Join("\n", truncated);
                }
                else
                {
                    EventLog = logLine + "\n" + EventLog;
                }
            }

            Serilog.Log.Information(
                "[PredictionTabViewModel] 当日イベントを受信: [{Category}] {Description}",
                e.CategoryLabel,
                e.Description);

            // A weight announcement that stays pending still triggers the callback, after the
            // banner is shown.
            if (e.EventType == EventType.WeightAnnouncement)
            {
                _onWeightAnnouncement();
            }
        }
        catch (Exception ex)
        {
            // Errors that surface after disposal are dropped without logging.
            if (_disposed)
            {
                return;
            }

            Serilog.Log.Error(
                ex,
                "[馬体重通知] 判定中にエラー: RaceId={RaceId}, Description={Description}",
                e.RaceId,
                e.Description);
        }
    }

    private async Task<bool> TryConsumeOrSuppressWeightAnnouncementAsync(PredictionEventInfo weightAnnouncement)
    {
        // 表示中一覧で選択中モデルの予測対象外となっているレースは通知を表示しない。
        var raceListItem = RaceList.Races.FirstOrDefault(item =>
            string.Equals(item.RaceId, weightAnnouncement.RaceId, StringComparison.Ordinal));
        if (raceListItem?.IsExcludedByFilter == true)
        {
            return RemoveWeightAnnouncement(weightAnnouncement, "抑止", "選択中モデルの予測対象外");
        }

        var filter = ModelSelector.SelectedModel?.TrainingFilter;
        // The race detail is fetched only when the race is absent from the displayed list and the
        // selected model has a training filter.
        if (raceListItem == null && filter != null)
        {
            try
            {
                var raceResult = await _rcvnSyncService.GetRaceDetailAsync(
                    weightAnnouncement.RaceId);
                if (_disposed)
                {
                    return true;
                }
                // During the fetch, the event may have been removed elsewhere, for example by
                // ConsumeWeightAnnouncementNotification. It then counts as resolved.
                if (_eventHandler == null ||
                    !_eventHandler.PendingEvents.Contains(weightAnnouncement))
                {
                    Serilog.Log.Information(
                        "[馬体重通知] 消化済み: RaceId={RaceId}, Reason={Reason}",
                        weightAnnouncement.RaceId,
                        "一覧外レース判定中に別経路で消化");
                    return true;
                }
                // The filter is read again because the selected model may have changed during the
                // await.
                var currentFilter = ModelSelector.SelectedModel?.TrainingFilter;
                // Suppresses only on a successful fetch that fails the filter. A failed fetch or
                // an exception falls through to the fingerprint check.
                if (raceResult.IsSuccess &&
                    currentFilter != null &&
                    !RaceFilter.MatchesFilter(raceResult.Value, currentFilter))
                {
                    return RemoveWeightAnnouncement(
                        weightAnnouncement,
                        "抑止",
                        "表示中一覧外かつ選択中モデルの予測対象外");
                }
                if (raceResult.IsFailure)
                {
                    Serilog.Log.Information(
                        "[馬体重通知] 非消化: RaceId={RaceId}, Reason={Reason}, Detail={Detail}",
                        weightAnnouncement.RaceId,
                        "表示中一覧外レースの対象判定に必要な情報を取得できない",
                        raceResult.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                if (_disposed)
                {
                    return true;
                }
                Serilog.Log.Error(
                    ex,
                    "[馬体重通知] 非消化: RaceId={RaceId}, Reason={Reason}",
                    weightAnnouncement.RaceId,
                    "表示中一覧外レースの対象判定で例外");
            }
        }

        // Repeated for the paths that skipped the fetch, so an event already removed elsewhere is
        // treated as resolved.
        if (_eventHandler == null ||
            !_eventHandler.PendingEvents.Contains(weightAnnouncement))
        {
            Serilog.Log.Information(
                "[馬体重通知] 消化済み: RaceId={RaceId}, Reason={Reason}",
                weightAnnouncement.RaceId,
                "一覧外レース判定中に別経路で消化");
            return true;
        }

        if (_disposed)
        {
            return true;
        }
        var modelName = ModelSelector.SelectedModel?.Name;
        // Needs a successful result for the same race and the current model name. With no model
        // selected, only results whose ModelName is null match.
        var result = Results.GetAllResults().FirstOrDefault(candidate =>
            candidate.IsSuccess &&
            string.Equals(candidate.RaceId, weightAnnouncement.RaceId, StringComparison.Ordinal) &&
            string.Equals(candidate.ModelName, modelName, StringComparison.Ordinal));
        if (result == null)
        {
            Serilog.Log.Information(
                "[馬体重通知] 非消化: RaceId={RaceId}, Reason={Reason}",
                weightAnnouncement.RaceId,
                "現在のモデルで成功した予測結果がない");
            return false;
        }

        // The announcement is consumed when the weights used as prediction input match the
        // announced weights.
        if (HorseWeightInputFingerprint.MatchesAnnouncement(
                result.HorseWeightInputFingerprint,
                weightAnnouncement.HorseWeights))
        {
            return RemoveWeightAnnouncement(weightAnnouncement, "消化", "予測入力と通知の馬体重が一致");
        }

        // Chooses the log reason: the announcement has no weights, the result has no fingerprint,
        // or the two differ.
        var reason = weightAnnouncement.HorseWeights == null
            ? "通知の馬体重データを取得できない"
            : string.IsNullOrEmpty(result.HorseWeightInputFingerprint)
                ? "予測時の馬体重指紋がない"
                : "予測入力と通知の馬体重が不一致（訂正の可能性）";
        Serilog.Log.Information(
            "[馬体重通知] 非消化: RaceId={RaceId}, Reason={Reason}",
            weightAnnouncement.RaceId,
            reason);
        return false;
    }

    public IReadOnlyList<PredictionEventInfo> SnapshotWeightAnnouncements(
        string raceId)
    {
        if (_eventHandler == null)
        {
            return [];
        }

        // Returns a new list of every pending Information-category event for this race, not only
        // weight announcements.
        return _eventHandler.PendingEvents
            .Where(e =>
                string.Equals(e.RaceId, raceId, StringComparison.Ordinal) &&
                e.Category == PredictionEventCategory.Information)
            .ToList();
    }

    private bool RemoveWeightAnnouncement(
        PredictionEventInfo weightAnnouncement,
        string action,
        string reason)
    {
        // A zero removal count means the event is already gone. Returning false then lets the
        // caller show the banner.
        if (_eventHandler == null ||
            _eventHandler.RemovePendingEvents([weightAnnouncement]) == 0)
        {
            Serilog.Log.Warning(
                "[馬体重通知] {Action}対象が未消化一覧に存在しません: RaceId={RaceId}, Reason={Reason}",
                action,
                weightAnnouncement.RaceId,
                reason);
            return false;
        }

        // The banner stays visible only while other events remain pending.
        ShowEventNotification = _eventHandler.PendingEvents.Count > 0;
        RefreshEventNotificationDisplay();
        Serilog.Log.Information(
            "[馬体重通知] {Action}: RaceId={RaceId}, Description={Description}, Reason={Reason}, Remaining={Remaining}",
            action,
            weightAnnouncement.RaceId,
            weightAnnouncement.Description,
            reason,
            _eventHandler.PendingEvents.Count);
        return true;
    }

    public void ConsumeWeightAnnouncementNotification(
        IReadOnlyList<PredictionEventInfo> consumedEvents)
    {
        if (_eventHandler == null)
        {
            return;
        }

        // Removes the consumed events. The banner is hidden once nothing remains, and the display
        // is refreshed in every case.
        var removed = _eventHandler.RemovePendingEvents(consumedEvents);
        if (removed > 0)
        {
            Serilog.Log.Information(
                "[馬体重通知] 消化: RaceIds={RaceIds}, Count={Count}, Reason={Reason}, Remaining={Remaining}",
                string.Join(",", consumedEvents.Select(e => e.RaceId).Distinct()),
                removed,
                "予測開始前に受信済みで成功結果へ反映",
                _eventHandler.PendingEvents.Count);
        }

        if (_eventHandler.PendingEvents.Count == 0)
        {
            ShowEventNotification = false;
        }
        RefreshEventNotificationDisplay();
    }

    private void RefreshEventNotificationDisplay()
    {
        // The notification is a warning when any pending event is a Change. With no handler, it is
        // false.
        var isWarning = _eventHandler?.PendingEvents.Any(
            pending => pending.Category == PredictionEventCategory.Change) == true;
        if (IsEventNotificationWarning == isWarning)
        {
            // Setting the property to the same value raises no notification, so the message change
            // is raised directly here.
            OnPropertyChanged(nameof(EventNotificationMessage));
            return;
        }

        IsEventNotificationWarning = isWarning;
    }

}
