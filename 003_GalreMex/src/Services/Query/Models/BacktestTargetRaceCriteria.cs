/*
 * Builds the base race query used by period and filter lookups.
 */
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Models;
using GalreMex.Data;

namespace GalreMex.Services.Query.Models;

/// <summary>
/// 期間・フィルタ指定のレース照会（バックテスト等）の母集団: 開催日が基準日時の日付以前のレース。
/// 終了日を指定しない照会は、これにより「現在日時まで」となる。
/// </summary>
public static class BacktestTargetRaceCriteria
{
    public static IQueryable<RA> Races(IAIKeibaReadOnlyData data, DateTime now)
    {
        // now.Date drops the clock time, so all races on the current date are included.
        var today = now.Date.ToDateInt();
        return data.Races.Where(ra => ra.RaceDate <= today);
    }
}
