/*
 * Runs the expected-value calculator against a race database built by SampleRaceDb. Every runner
 * gets the same probability, so each win expected value reduces to odds divided by field size. The
 * first test compares those values with the stored win odds. It then checks that EdgeBetAggregator
 * keeps exactly the bets whose odds reach the field size, highest expected value first. The second
 * test applies the exacta tab's box filter from BetFilterViewModel and checks that only the two
 * orderings of the ticked pair remain.
 */
using GalreMex.Services.EdgeFinder;
using GalreMex.Services.EdgeFinder.Models;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.Query;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction;

namespace GalreMex.Tests.Prediction;

public class ExpectedValueJobTests
{
    [Fact]
    public async Task Win_expected_values_are_probability_times_odds_and_edges_are_those_at_or_above_the_threshold()
    {
        const string raceId = "2025100405040101";
        var db = await SampleRaceDb.CreateAsync();
        var o1 = (await db.GetLatestO1OddsAsync(raceId))!;
        // Entries with Umaban 0 are dropped, so the field size n counts only numbered runners.
        var runners = (await db.GetHorsesByRaceIdAsync(raceId)).Where(h => h.Umaban > 0).ToList();
        // Equal scores: every runner gets probability 1/n, so a horse is an edge when its odds reach n.
        var horses = runners.Select(h => new HorsePrediction { Umaban = h.Umaban, NormalizedProbability = 1.0 / runners.Count }).ToList();
        var calculator = new ExpectedValueCalculator(new OddsQueryService(db));

        var items = calculator.CalculateTansho(raceId, horses).Value;

        Assert.Equal(runners.Count, items.Count);
        foreach (var item in items)
        {
            // The stored odds are held in tenths, so a raw 123 becomes 12.3; with 10 runners its
            // expected value is 1.23.
            var odds = o1.GetTanshoOddsRaw(item.HorseNumbers[0])!.Value / 10.0;
            // The comparison is to nine decimal places, allowing for double rounding between the
            // two computations.
            Assert.Equal(odds / runners.Count, item.ExpectedValue!.Value, 9);
        }

        var result = new PredictionResult { RaceId = raceId, RaceNum = 1, IsSuccess = true, Horses = horses };
        // With a threshold of 1.0, a probability of 1/n times the odds reaches 1 exactly when the
        // odds reach n, which is how the expected set is built next.
        var edges = EdgeBetAggregator.Aggregate([result], calculator, 1.0, [EdgeBetType.Tansho]);

        var expected = items.Where(i => i.Odds >= runners.Count).Select(i => i.Combination).OrderBy(c => c);
        // Without this check the comparison would pass trivially if no runner's odds reached the
        // field size.
        Assert.NotEmpty(expected);
        Assert.Equal(expected, edges.Select(e => e.Combination).OrderBy(c => c));
        // Pairs each edge with the next one to confirm the list falls by expected value.
        Assert.True(edges.Zip(edges.Skip(1)).All(p => p.First.ExpectedValue >= p.Second.ExpectedValue));
    }

    [Fact]
    public async Task A_box_of_two_horses_leaves_only_the_exacta_bets_made_of_them()
    {
        const string raceId = "2025100405040101";
        var db = await SampleRaceDb.CreateAsync();
        var runners = (await db.GetHorsesByRaceIdAsync(raceId)).Where(h => h.Umaban > 0).ToList();
        var horses = runners.Select(h => new HorsePrediction { Umaban = h.Umaban, NormalizedProbability = 1.0 / runners.Count }).ToList();
        var items = new ExpectedValueCalculator(new OddsQueryService(db)).CalculateUmatan(raceId, horses).Value;
        // The expected-value window's filter panel on the exacta tab: box mode, two horses ticked.
        var filter = new BetFilterViewModel();
        filter.InitializeHorses(horses);
        filter.UpdateForTab(BetTabKind.Umatan);
        filter.FilterMode = BetFilterMode.Box;
        // Ticks the third and fourth horses of the panel, so the sample race needs at least four
        // runners.
        var box = filter.Horses.Skip(2).Take(2).ToList();
        box.ForEach(h => h.IsSelected = true);

        var keep = filter.BuildFilter(BetTabKind.Umatan)!;
        var kept = items.Where(i => keep(i)).ToList();

        var (a, b) = (box[0].Umaban, box[1].Umaban);
        // An exacta is ordered, so a box of two keeps both a-then-b and b-then-a and no other
        // combination.
        Assert.Equal([[a, b], [b, a]], kept.Select(i => i.HorseNumbers).OrderBy(n => n[0]));
    }
}
