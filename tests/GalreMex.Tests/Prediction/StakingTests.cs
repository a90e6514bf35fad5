/*
 * Checks the Kelly arithmetic of KellyStakeCalculator and the per-race filtering of
 * RecommendedStakeCalculator. Ratio, stake and bankroll cap are tested on their own. The
 * recommended stakes then combine them with the expected-value, odds, scratch and lock checks over
 * a small set of horses.
 */
using GalreMex.Services.Staking;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Tests.Prediction;

public class StakingTests
{
    [Theory]
    [InlineData(0.3, 5.0, 0.125)]   // (0.3 × 5 − 1) / (5 − 1)
    [InlineData(0.1, 5.0, 0.0)]     // negative edge
    [InlineData(0.9, 1.0, 0.0)]     // odds of 1.0 or less
    public void Kelly_ratio_is_p_times_odds_minus_one_over_odds_minus_one_and_never_negative(double p, double odds, double expected)
    {
        // The theory data is double because attributes cannot take decimals, so each value is cast
        // to decimal before the call.
        Assert.Equal((decimal)expected, KellyStakeCalculator.KellyRatio((decimal)p, (decimal)odds));
    }

    [Fact]
    public void Stake_is_bankroll_times_ratio_times_fraction_floored_to_100_and_a_race_is_capped_to_the_bankroll()
    {
        // 10000 × 0.125 × 0.5 = 625, which floors to 600.
        Assert.Equal(600m, KellyStakeCalculator.CalculateStake(10000m, 0.3m, 5m, 0.5m));
        // 99 × 0.125 = 12.375, which floors to 0. In the second cap case, 150 and 1850 scale by
        // 1000/2000 to 75 and 925, so a is removed and b floors to 900.
        Assert.Equal(0m, KellyStakeCalculator.CalculateStake(99m, 0.3m, 5m, 1m));

        // 600 + 900 over a bankroll of 1000: scaled by 1000/1500, then floored.
        Assert.Equal([("a", 400m), ("b", 600m)], KellyStakeCalculator.ApplyBankrollCap([("a", 600m), ("b", 900m)], 1000m));
        // A candidate that drops below 100 yen is removed.
        Assert.Equal([("b", 900m)], KellyStakeCalculator.ApplyBankrollCap([("a", 150m), ("b", 1850m)], 1000m));
    }

    [Fact]
    public void Recommended_stakes_skip_scratched_unpriced_and_filtered_horses_and_none_are_given_after_lock()
    {
        var good = Horse(1, 0.3, 5m);                       // EV 1.5 → 600 at half Kelly
        var lowEv = Horse(2, 0.15, 6m);                     // EV 0.9 < 1.0
        var tooLong = Horse(3, 0.1, 50m);                   // above OddsMax 30
        var scratched = Horse(4, 0.4, 5m, scratched: true);
        // Null odds mark the horse as unpriced; its probability is high, so only the missing price
        // can exclude it.
        var unpriced = Horse(5, 0.4, null);
        var horses = new[] { good, lowEv, tooLong, scratched, unpriced };
        var thresholds = new StakingThresholds(1m, 30m, 0m, 1.0m);

        var stakes = RecommendedStakeCalculator.Calculate(horses, isLocked: false, 10000m, 50, thresholds);

        // Checks that the good horse is present with 600; the next line confirms that no other
        // horse passed.
        Assert.Equal(600m, Assert.Single(stakes, kv => kv.Key == good).Value);
        Assert.Single(stakes);
        // The same horses yield nothing once the race is locked.
        Assert.Empty(RecommendedStakeCalculator.Calculate(horses, isLocked: true, 10000m, 50, thresholds));
    }

    private static HorsePrediction Horse(int umaban, double probability, decimal? odds, bool scratched = false) => new()
    {
        Umaban = umaban, NormalizedProbability = probability, Odds = odds, IsScratched = scratched,
    };
}
