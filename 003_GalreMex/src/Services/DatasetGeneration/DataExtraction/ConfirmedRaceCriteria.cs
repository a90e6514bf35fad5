/*
 * Builds reusable query filters that keep only confirmed results (data kubun "7") at the course
 * codes listed in the set. They work at two levels: whole races and individual race-horse entries.
 */
using System.Collections.Generic;
using System.Linq;
using JvLinkWrapper.Models;
using GalreMex.Data;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

public static class ConfirmedRaceCriteria
{
    internal static readonly HashSet<string> CentralRaceCourseCodes =
    [
        "01", "02", "03", "04", "05", "06", "07", "08", "09", "10"
    ];

    public const string ConfirmedDataKubun = "7";

    /// <summary>
    /// A race passes if it has a positive starter count and at least one entry that is also
    /// confirmed and has a positive final placing. It is kept whole, even if some of its entries
    /// have no placing.
    /// </summary>
    public static IQueryable<RA> Races(IAIKeibaReadOnlyData data) =>
        data.Races.Where(ra =>
            CentralRaceCourseCodes.Contains(ra.JyoCd)
            && ra.DataKubun == ConfirmedDataKubun
            && ra.SyussoTosu > 0
            && data.RaceHorses.Any(se =>
                se.RaceId == ra.Id
                && se.DataKubun == ConfirmedDataKubun
                && se.KakuteiJyuni > 0));

    /// <summary>
    /// Works per entry rather than per race. Each entry must itself be confirmed and have a
    /// positive final placing, and its joined race must meet the same race conditions.
    /// </summary>
    public static IQueryable<SE> RaceHorses(IAIKeibaReadOnlyData data) =>
        data.RaceHorses.Join(
                data.Races,
                se => se.RaceId,
                ra => ra.Id,
                (se, ra) => new { se, ra })
            .Where(x =>
                CentralRaceCourseCodes.Contains(x.ra.JyoCd)
                && x.ra.DataKubun == ConfirmedDataKubun
                && x.ra.SyussoTosu > 0
                && x.se.DataKubun == ConfirmedDataKubun
                && x.se.KakuteiJyuni > 0)
            .Select(x => x.se);
}
