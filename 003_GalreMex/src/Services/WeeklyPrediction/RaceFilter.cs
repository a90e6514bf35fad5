/*
 * Keeps the RA races not marked invalid by their DataKubun, with a JyoCd of 1 to 10, that pass
 * RaceFilterCriteria; a null filter keeps every race.
 */
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.WeeklyPrediction;

public static class RaceFilter
{
    public static IReadOnlyList<RA> ApplyFilter(IEnumerable<RA> races, FilterConfig? filter)
    {
        if (filter == null) return races.ToList();
        return races.Where(race => MatchesFilter(race, filter)).ToList();
    }

    public static bool MatchesFilter(RA race, FilterConfig filter)
    {
        // A null DataKubun becomes an empty string before the invalid check.
        var kubun = race.DataKubun ?? "";

        if (JvCodeConverter.IsRaceInvalid(kubun)) return false;

        if (!IsCentralRace(race.JyoCd)) return false;

        return RaceFilterCriteria.MatchesRaceAttributes(race, filter);
    }

    internal static bool IsCentralRace(string? jyoCd)
    {
        if (string.IsNullOrEmpty(jyoCd)) return false;
        // Leading zeros parse, so "05" passes; "30" or non-numeric codes fail.
        return int.TryParse(jyoCd, out var code) && code >= 1 && code <= 10;
    }
}
