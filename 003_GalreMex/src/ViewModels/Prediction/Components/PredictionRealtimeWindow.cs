/*
 * Decides whether a race on today's date falls within two hours either side of its start,
 * preferring the latest schedule status over the race record's own data category and post time.
 */
using System;
using JvLinkWrapper.Core.Utils;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 発走2時間前後のレースを一覧上で特定するための判定を共通化する。
/// </summary>
public static class PredictionRealtimeWindow
{
    /// <summary>
    /// 当日かつデータ区分が 7 / 9 / 0 以外のレースが対象。
    /// 発走時刻が取れる場合は現在時刻が [発走-2h, 発走+2h] に入るか。
    /// 発走時刻が無い場合は対象レースを許容（安全側）。
    /// </summary>
    public static bool Contains(
        JvLinkWrapper.Models.RA race,
        GalreMex.Services.WeeklyPrediction.Models.RaceScheduleStatus? latest,
        DateTime now)
    {
        if (race.RaceDate != RaceIdHelper.ToDateInt(now)) return false;
        // The latest data category overrides the race record's; categories 7, 9 and 0 are always
        // outside the window.
        var status = latest?.DataKubun ?? race.DataKubun;
        if (status is "7" or "9" or "0") return false;

        var hassoTime = latest?.LatestHassoTime is > 0
            ? latest.LatestHassoTime.Value
            : race.HassoTime;
        var start = Nordatra.Ipat.VotingDeadlineCalculator.ComputeRaceStartTime(
            race.RaceDate, hassoTime);
        // With no positive post time or no computable start, the race counts as inside. For
        // example, a 15:40 start matches from 13:40 through 17:40 inclusive.
        if (hassoTime is <= 0 || start is null) return true;

        return now >= start.Value.AddHours(-2) &&
               now <= start.Value.AddHours(2);
    }
}
