/*
 * Loads a horse's earlier runs before a given race date and turns each run into feature values by
 * column key. GetPastRacesAsync queries the runs newest first, numbers them and computes the day
 * gaps between neighbouring runs. GetPastRaceColumnValue then reads one value from a returned
 * PastRaceData, scaling tenth-unit fields and nulling unusable results. Dates travel as yyyymmdd
 * integers and become DateTime only for the gap calculation.
 */
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.Catalog;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

public class PastRaceExtractor : IPastRaceExtractor
{
    private readonly IAIKeibaReadOnlyData _data;

    public PastRaceExtractor(IAIKeibaReadOnlyData data) =>
        _data = data ?? throw new ArgumentNullException(nameof(data));

    public async Task<IReadOnlyList<PastRaceData>> GetPastRacesAsync(
        string kettoNum, int currentRaceDate, int maxCount,
        CancellationToken cancellationToken = default)
    {
        // Keeps rows matching KettoNum, a strictly earlier RaceDate (so same-day races are
        // excluded), DataKubun 7, A or B, and an IjyoCd other than 1 to 3. Sorting by date and
        // then race number before Take keeps the newest maxCount runs.
        var rows = await _data.RaceHorses.AsNoTracking()
            .Join(_data.Races.AsNoTracking(), se => se.RaceId, ra => ra.Id,
                (se, ra) => new { se, ra })
            .Where(t => t.se.KettoNum == kettoNum
                     && t.ra.RaceDate < currentRaceDate
                     && (t.ra.DataKubun == "7" || t.ra.DataKubun == "A" || t.ra.DataKubun == "B")
                     && t.se.IjyoCd != "1" && t.se.IjyoCd != "2" && t.se.IjyoCd != "3")
            .OrderByDescending(t => t.ra.RaceDate)
            .ThenByDescending(t => t.ra.RaceNum)
            .Select(t => new { Horse = t.se, Race = t.ra })
            .Take(maxCount)
            .ToListAsync(cancellationToken);

        var resultList = new List<PastRaceData>();
        // Starts at the current race date, so the first and most recent run's Interval is its gap
        // to the race being predicted. Each later run measures against the run just before it in
        // the list; for example, current 20240310 and a run on 20240218 gives 21.
        int? prevDate = currentRaceDate;
        int counter = 1;

        foreach (var row in rows)
        {
            int? intervalDays = prevDate.HasValue
                ? CalculateDaysBetween(row.Race.RaceDate, prevDate.Value)
                : null;
            resultList.Add(new PastRaceData
            {
                Horse = row.Horse,
                Race = row.Race,
                Interval = intervalDays,
                PastNumber = counter
            });
            prevDate = row.Race.RaceDate;
            counter++;
        }
        return resultList;
    }

    public object? GetPastRaceColumnValue(PastRaceData pastRace, string columnKey)
    {
        if (pastRace.Horse == null || pastRace.Race == null) return null;
        SE h = pastRace.Horse;
        RA r = pastRace.Race;
        // When the run's Abnormal is AbnormalCode.中止 or 失格, the result fields (rank, times,
        // corners) become null. Entry fields such as jockey, weight and umaban are still returned.
        bool isDisqualifiedOrSpecial =
            h.Abnormal == JvLinkWrapper.Enums.AbnormalCode.中止
            || h.Abnormal == JvLinkWrapper.Enums.AbnormalCode.失格;

        // Time, odds and weight values are held in tenths and divided by 10.0, so a Time of 1234
        // gives 123.4. A zero rank, time, corner, waku, odds or ninki maps to null, and an unknown
        // key returns null.
        return columnKey switch
        {
            "rank"          => isDisqualifiedOrSpecial || h.KakuteiJyuni == 0 ? null : h.KakuteiJyuni,
            "ijoCd"         => h.IjyoCd,
            "timeDiff"      => isDisqualifiedOrSpecial || !h.TimeDiff.HasValue ? null : h.TimeDiff.Value / 10.0,
            "time"          => isDisqualifiedOrSpecial || h.Time == 0 ? null : h.Time / 10.0,
            "haronL3"       => isDisqualifiedOrSpecial || !h.HaronTimeL3.HasValue ? null : h.HaronTimeL3.Value / 10.0,
            "corner1"       => isDisqualifiedOrSpecial || h.Jyuni1C == 0 ? null : h.Jyuni1C,
            "corner2"       => isDisqualifiedOrSpecial || h.Jyuni2C == 0 ? null : h.Jyuni2C,
            "corner3"       => isDisqualifiedOrSpecial || h.Jyuni3C == 0 ? null : h.Jyuni3C,
            "corner4"       => isDisqualifiedOrSpecial || h.Jyuni4C == 0 ? null : h.Jyuni4C,
            "jockey"        => KisyuCodeFields.Interpret(h.KisyuCode),
            "weight"        => h.Futan / 10.0,
            "waku"          => h.Wakuban == 0 ? null : h.Wakuban,
            "umaban"        => h.Umaban,
            "odds"          => h.Odds == 0 ? null : h.Odds / 10.0,
            "ninki"         => h.Ninki == 0 ? null : h.Ninki,
            "kisyuCode"     => KisyuCodeFields.Interpret(h.KisyuCode),
            "blinker"       => BlinkerRawOrNull(h),
            "__jockeyNameForComparison" =>
                JockeyNameNormalizer.Normalize(h.KisyuRyakusyo),
            "jyoCd"         => r.JyoCd,
            "kyori"         => r.Kyori,
            "trackCd"       => r.TrackCd,
            "sibaBaba"      => r.SibaBabaCd,
            "dirtBaba"      => r.DirtBabaCd,
            "tenko"         => r.TenkoCd,
            "gradeCd"       => ColumnKeys.NormalizeGradeCd(r.GradeCd),
            "syubetuCd"     => r.SyubetuCd,
            "tosu"          => r.SyussoTosu,
            "interval"      => pastRace.Interval,
            _ => null
        };
    }

    /// <summary>
    /// SE.BlinkerUsed を元の JV Blinker フラグ文字列（"0"/"1"）にエミュレートする。
    /// </summary>
    private static object? BlinkerRawOrNull(SE horse)
        => horse.BlinkerUsed.HasValue ? (horse.BlinkerUsed.Value ? "1" : "0") : null;

    private static int CalculateDaysBetween(int fromDate, int toDate)
    {
        DateTime from = ParseDate(fromDate);
        DateTime to = ParseDate(toDate);
        // Whole days from fromDate to toDate; the result is negative when fromDate is later.
        return (int)(to - from).TotalDays;
    }

    /// <summary>
    /// Splits yyyymmdd arithmetically, so 20240310 gives 2024, 3 and 10. An impossible date makes
    /// the DateTime constructor throw ArgumentOutOfRangeException.
    /// </summary>
    private static DateTime ParseDate(int yyyymmdd)
    {
        int year = yyyymmdd / 10000;
        int month = (yyyymmdd / 100) % 100;
        int day = yyyymmdd % 100;
        return new DateTime(year, month, day);
    }
}
