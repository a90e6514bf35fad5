/*
 * Holds two UI-side components for predictions. PredictionRaceStartTimeResolver turns a race id or
 * result into a start DateTime. It prefers the latest post time from the sync service, cached per
 * race id for two seconds, and otherwise parses the time captured in the result.
 * PredictionProgressTracker holds observable progress state. The run is opened with Start,
 * advanced with Update, UpdateMessage or UpdateProgress, and ended with Complete or Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 発走推定とレース予測結果の画面再構築に使う発走時刻を解決する。
/// </summary>
public sealed class PredictionRaceStartTimeResolver
{
    /// <summary>
    /// Repeated lookups for one race within two seconds reuse the stored status instead of querying
    /// the sync service again.
    /// </summary>
    private static readonly TimeSpan RaceScheduleStatusCacheTtl = TimeSpan.FromSeconds(2);

    private readonly IRcvnSyncService _rcvnSyncService;
    private readonly PredictionResultManager _results;
    /// <summary>
    /// Null statuses are cached too, so a race with no status is not queried again until the entry
    /// expires.
    /// </summary>
    private readonly Dictionary<string, (DateTime CheckedAt, RaceScheduleStatus? Status)> _raceScheduleStatusCache = new();
    private Func<DateTime> _nowProvider = () => DateTime.Now;

    public PredictionRaceStartTimeResolver(
        IRcvnSyncService rcvnSyncService,
        PredictionResultManager results)
    {
        _rcvnSyncService = rcvnSyncService ?? throw new ArgumentNullException(nameof(rcvnSyncService));
        _results = results ?? throw new ArgumentNullException(nameof(results));
    }

    /// <summary>
    /// Setter-only and internal; it replaces the clock used for cache expiry from the same
    /// assembly.
    /// </summary>
    internal Func<DateTime> NowProvider
    {
        set => _nowProvider = value ?? throw new ArgumentNullException(nameof(value));
    }

    public DateTime? GetRaceStartTime(
        string raceId,
        PredictionResult? fallbackResult = null)
    {
        if (string.IsNullOrEmpty(raceId)) return null;

        // The result manager is searched first, and the fallback is used only when its race id
        // matches; otherwise the start time is null.
        var result = _results.GetAllResults()
            .FirstOrDefault(r => r.RaceId == raceId)
            ?? (fallbackResult?.RaceId == raceId ? fallbackResult : null);
        return GetRaceStartTime(result);
    }

    public DateTime? GetRaceStartTime(PredictionResult? result)
    {
        // Null or failed results never yield a start time.
        if (result is not { IsSuccess: true }) return null;
        var hassoTime = ResolveLatestHassoTime(result);
        if (hassoTime is null) return null;

        return Nordatra.Ipat.VotingDeadlineCalculator.ComputeRaceStartTime(
            result.RaceDate, hassoTime.Value);
    }

    private int? ResolveLatestHassoTime(PredictionResult result)
    {
        var latest = GetRaceScheduleStatusCached(result.RaceId);
        // The latest post time is used only when positive; a null status or a non-positive time
        // falls back to the snapshot.
        if (latest?.LatestHassoTime is > 0)
            return latest.LatestHassoTime.Value;

        // 互換性のため、予測結果がスナップショットした HH:mm を最後の fallback にする。
        return TimeSpan.TryParse(result.StartTime, out var t)
            ? t.Hours * 100 + t.Minutes
            : null;
    }

    private RaceScheduleStatus? GetRaceScheduleStatusCached(string raceId)
    {
        var now = _nowProvider();
        // For example, an entry checked at 10:00:00.0 is reused at 10:00:01.5, but at 10:00:02.0
        // the difference equals the TTL, is not less than it, and a fresh status is fetched.
        if (_raceScheduleStatusCache.TryGetValue(raceId, out var cached) &&
            now - cached.CheckedAt < RaceScheduleStatusCacheTtl)
        {
            return cached.Status;
        }

        RaceScheduleStatus? status;
        try
        {
            status = _rcvnSyncService.GetRaceScheduleStatus(raceId);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                ex,
                "レース最新状態の取得に失敗したため、発走時刻はスナップショット値にフォールバックします (RaceId={RaceId})",
                raceId);
            // Failures are not cached, so the next call queries the service again.
            return null;
        }

        _raceScheduleStatusCache[raceId] = (now, status);
        return status;
    }
}

/// <summary>
/// レース予測の実行進捗を一元管理するコンポーネント。
/// 予測中／完了／リセットの各状態遷移も本クラスが責務を持つ。
/// </summary>
public partial class PredictionProgressTracker : ObservableObject
{
    /// <summary>実行中かどうか。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRunning))]
    private bool _isRunning;

    /// <summary>IsRunning の反転値（UI バインディング用）。</summary>
    public bool IsNotRunning => !IsRunning;

    /// <summary>進捗状況メッセージ。</summary>
    [ObservableProperty] private string _message = string.Empty;

    /// <summary>進捗率（0.0 〜 1.0）。UI バインディングは <see cref="ProgressPercentage"/> を使用する。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercentage))]
    [NotifyPropertyChangedFor(nameof(ProgressPercentageText))]
    private double _progress;

    /// <summary>進捗率（%値、0 〜 100）。</summary>
    public double ProgressPercentage => Progress * 100.0;

    /// <summary>進捗率を "X%" 形式で表示するテキスト。</summary>
    public string ProgressPercentageText => $"{ProgressPercentage:F0}%";

    /// <summary>現在処理中のレース番号（1始まり）。</summary>
    [ObservableProperty] private int _currentIndex;

    /// <summary>処理対象のレース総数。</summary>
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// 予測を開始する。進捗パネルの表示状態を初期化し、待機メッセージを設定する。
    /// </summary>
    public void Start()
    {
        // TotalCount is zeroed so any progress derived before the first Update stays at 0.
        IsRunning = true;
        Progress = 0;
        CurrentIndex = 0;
        TotalCount = 0;
        Message = "予測を開始しています...";
    }

    /// <summary>
    /// 進捗を更新する。
    /// </summary>
    /// <param name="current">現在のレース番号（1始まり）。</param>
    /// <param name="total">対象レース総数。</param>
    /// <param name="message">表示するメッセージ。</param>
    public void Update(int current, int total, string message)
    {
        CurrentIndex = current;
        TotalCount = total;
        // A total of zero or less gives 0 instead of dividing by zero; for example, 3 of 12 gives
        // 0.25, shown as 25%. The current value is not clamped, so a value past the total exceeds
        // 1.
        Progress = total > 0 ? (double)current / total : 0;
        Message = message;
    }

    /// <summary>
    /// メッセージのみ更新する。
    /// 個別レース処理開始時など、進捗率は変えずに表示文を切り替える場合に使用する。
    /// </summary>
    /// <param name="message">表示するメッセージ。</param>
    public void UpdateMessage(string message) => Message = message;

    /// <summary>
    /// 進捗率のみ更新する。
    /// </summary>
    /// <param name="progress">進捗率（0.0 〜 1.0）。</param>
    public void UpdateProgress(double progress) => Progress = progress;

    /// <summary>
    /// 予測完了状態にする。
    /// 進捗率を 100% に設定し、実行中フラグをリセットする。
    /// </summary>
    public void Complete()
    {
        IsRunning = false;
        // CurrentIndex and TotalCount keep their last values after completion.
        Progress = 1.0;
        Message = "完了";
    }

    /// <summary>
    /// 進捗情報を初期状態（待機中）にリセットする。
    /// </summary>
    public void Reset()
    {
        // Unlike Start, this leaves an empty message, which is the idle state.
        IsRunning = false;
        Progress = 0;
        CurrentIndex = 0;
        TotalCount = 0;
        Message = string.Empty;
    }
}
