using JvLinkWrapper.Models;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>
/// <see cref="Win5RaceInfo"/> の組み立てを 1 か所に集約する。
/// </summary>
internal static class Win5RaceInfoBuilder
{
    /// <summary>
    /// DB から取得した生データを <see cref="Win5RaceInfo"/> へ組み立てる。
    /// <paramref name="horseWeight"/> が取得できなかった場合は <c>null</c>。
    /// </summary>
    public static Win5RaceInfo Create(
        int raceIndex,
        string raceId,
        RA? race,
        IReadOnlyList<SE> horses,
        O1? o1,
        WH? horseWeight)
    {
        // Weight counts as announced when the WH record was read or when the SE rows already carry
        // announced weights, so a failed WH read can still report announced.
        return new Win5RaceInfo
        {
            RaceIndex = raceIndex,
            RaceId = raceId,
            Race = race,
            Horses = horses,
            // 単オッズは WeeklyPrediction と同じ経路で解決する。
            WinOdds = WinOddsBuilder.Resolve(o1, horses),
            IsHorseWeightAnnounced = horseWeight != null || RcvnSyncService.HasAnnouncedHorseWeights(horses),
        };
    }
}
