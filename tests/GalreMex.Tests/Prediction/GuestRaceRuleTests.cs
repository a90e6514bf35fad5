/*
 * Checks RaceAccessPolicy.SelectFreeAllowedRaceNumbers, which picks per course the races a free
 * plan may predict. It is tested first on the sample day's races grouped by course code, then on
 * hand-built candidates.
 */
using GalreMex.Services.License;
using JvLinkWrapper.Models;

namespace GalreMex.Tests.Prediction;

public class GuestRaceRuleTests
{
    [Fact]
    public async Task The_free_plan_allows_each_courses_first_race_and_its_largest_flat_race_on_the_sample_day()
    {
        var db = await SampleRaceDb.CreateAsync();
        var races = await db.GetRacesByDateAsync("2025", 1004);

        // Grouping by JyoCd and ordering by the key gives one list per course in code order,
        // matching the order of the expected lists.
        var allowed = races
            .GroupBy(r => r.JyoCd)
            .OrderBy(g => g.Key)
            .Select(g => RaceAccessPolicy.SelectFreeAllowedRaceNumbers(g.Select(RaceAccessCandidate.FromRace).ToList()))
            .ToList();

        // 05: fields 11,10,9,12,12,8 → 1R and 4R (4R and 5R tie at 12; the earlier wins).
        // 08: fields 11,11,12,11,10,8 → 1R and 3R.
        Assert.Equal([[1, 4], [1, 3]], allowed);
    }

    [Fact]
    public void Jump_races_and_the_first_race_are_never_the_chosen_flat_race()
    {
        var candidates = new[]
        {
            RaceAccessCandidate.FromRace(new RA { RaceNum = 1, TrackCd = "23", SyussoTosu = 16 }),
            RaceAccessCandidate.FromRace(new RA { RaceNum = 2, TrackCd = "51", SyussoTosu = 14 }),
            RaceAccessCandidate.FromRace(new RA { RaceNum = 3, TrackCd = "11", TorokuTosu = 9 }),
        };

        // 2R is passed over despite its 14 runners because it is the jump race here, so 3R becomes
        // the flat pick alongside 1R.
        Assert.Equal([1, 3], RaceAccessPolicy.SelectFreeAllowedRaceNumbers(candidates));
        // Without 1R in the list, only the flat pick is returned.
        Assert.Equal([3], RaceAccessPolicy.SelectFreeAllowedRaceNumbers(candidates[1..]));
    }
}
