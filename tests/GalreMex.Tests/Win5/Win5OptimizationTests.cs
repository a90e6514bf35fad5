/*
 * Checks Win5OptimizationService on five identical legs. With a budget, the optimiser picks the
 * likeliest horses in each leg and keeps the cost at 100 yen per combination. With a target
 * probability, it finds the fewest combinations that reach the target. The horses are listed out
 * of probability order, so the selection must sort them.
 */
using GalreMex.Services.Win5;
using GalreMex.Services.Win5.Models;

namespace GalreMex.Tests.Win5;

public class Win5OptimizationTests
{
    /// <summary>Five legs of four horses (the rest of each field unpredicted); horse 1 is the favourite in every leg.</summary>
    private static List<Win5RacePrediction> Legs() => Enumerable.Range(1, 5).Select(leg => new Win5RacePrediction
    {
        RaceIndex = leg,
        RaceInfo = new Win5RaceInfo { RaceIndex = leg, RaceId = $"20251005050402{leg:D2}" },
        HorsePredictions = new[] { (4, 0.05f, 12m), (1, 0.5f, 1.8m), (3, 0.15f, 8m), (2, 0.25f, 3.5m) }
            .Select(h => new Win5HorsePrediction { Umaban = h.Item1, Bamei = $"H{h.Item1}", WinProbability = h.Item2, WinOdds = h.Item3 })
            .ToList(),
    }).ToList();

    [Fact]
    public void The_optimiser_keeps_the_combinations_within_the_budget()
    {
        var service = new Win5OptimizationService();

        var result = service.Optimize(Legs(), budget: 1_000);

        // A budget of 1000 at 100 per combination allows at most 10 combinations.
        Assert.InRange(result.CombinationCount, 1, 10);
        Assert.Equal(result.CombinationCount * 100, result.TotalCost);
        // The combination count is the product of the per-leg selection counts.
        Assert.Equal(result.CombinationCount, result.SelectionCounts.Aggregate(1, (a, n) => a * n));
        // Each leg takes its most likely horses first.
        foreach (var leg in result.RacePredictions)
        {
            // Each leg's selection must equal its top horses by WinProbability, in that order.
            var expected = leg.HorsePredictions.OrderByDescending(h => h.WinProbability).Take(leg.SelectedUmabans.Count).Select(h => h.Umaban);
            Assert.Equal(expected, leg.SelectedUmabans);
        }
        // The Win5 probability is the product of the five legs' selection probabilities, checked
        // to 5 decimals.
        Assert.Equal(result.RacePredictions.Aggregate(1f, (a, l) => a * l.SelectionProbability), result.Win5Probability, 5);

        // The generator yields one entry per combination, ordered from most to least likely.
        var combinations = Win5CombinationGenerator.Generate(result, new Win5Info(), Array.Empty<Dictionary<int, int>>()).ToList();
        Assert.Equal(result.CombinationCount, combinations.Count);
        Assert.Equal(combinations.OrderByDescending(c => c.PredictedProbability), combinations);

        // A budget under one 100-yen combination is refused, and so is a set of only four legs.
        Assert.Throws<ArgumentException>(() => service.Optimize(Legs(), budget: 99));
        Assert.Throws<ArgumentException>(() => service.Optimize(Legs().Take(4).ToList(), budget: 1_000));
    }

    [Fact]
    public void A_target_probability_is_met_with_the_fewest_combinations()
    {
        var service = new Win5OptimizationService();

        var reached = service.OptimizeByTargetProbability(Legs(), targetProbability: 0.05f);
        // A budget one combination short of the target result must fall below 0.05, showing that
        // the target result used no more combinations than needed.
        var cheaper = service.Optimize(Legs(), budget: (reached.CombinationCount - 1) * 100);

        Assert.True(reached.IsTargetAchieved);
        Assert.True(reached.Win5Probability >= 0.05f);
        Assert.True(cheaper.Win5Probability < 0.05f);
        Assert.Equal(Win5OptimizationInputMode.TargetProbabilityBased, reached.InputMode);

        // The four horses of each leg add up to 0.95, so no selection can exceed 0.95^5 ≈ 0.77,
        // and a target of 1 cannot be met.
        var unreachable = service.OptimizeByTargetProbability(Legs(), targetProbability: 1f);
        Assert.False(unreachable.IsTargetAchieved);
    }
}
