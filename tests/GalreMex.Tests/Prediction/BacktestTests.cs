/*
 * Checks two backtest win strategies. The first is a fixed-stake top pick that is paid from a
 * race's win payout record. The second is a Kelly-sized strategy that stakes from the running
 * balance. The Pred helper sets probability equal to score, so the scores also drive the Kelly
 * edge.
 */
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;
using JvLinkWrapper.Models;

namespace GalreMex.Tests.Prediction;

public class BacktestTests
{
    [Fact]
    public void Top_pick_win_bets_the_rank_one_horse_or_else_the_best_score_and_is_paid_from_the_win_payout()
    {
        var strategy = new TopPickWinStrategy();
        // Horse 7 has rank 1 but the lower score, so when ranks are present the rank decides the
        // pick over the score.
        var ranked = new[] { Pred(3, rank: 2, score: 0.9), Pred(7, rank: 1, score: 0.5) };
        // When every rank is 0, the pick falls back to the higher score, which is horse 5 at 0.6.
        var unranked = new[] { Pred(3, rank: 0, score: 0.2), Pred(5, rank: 0, score: 0.6) };
        var hr = new HR { PayoutTansyo = "07000000450030000000000000000000000000" };

        var bets = strategy.CalculateBets(ranked, 200m);

        Assert.Equal([("7", 200m)], bets);
        Assert.Equal("5", strategy.CalculateBets(unranked, 100m).Single().KumibanOrNumber);
        Assert.Equal(900m, strategy.CalculateReturn(bets, hr));
        // A bet on a horse the payout record does not pay returns nothing.
        Assert.Equal(0m, strategy.CalculateReturn([("3", 100m)], hr));
    }

    [Fact]
    public void Kelly_strategy_sizes_each_bet_by_the_fractional_Kelly_stake_of_the_current_balance()
    {
        var strategy = new KellyExpectedValueWinStrategy(fraction: 0.5m, oddsMax: 10m);
        var predictions = new[]
        {
            Pred(1, rank: 1, score: 0.3, odds: 5m),    // f* = (1.5 - 1) / 4 = 0.125 → 10000 × 0.125 × 0.5 = 625 → 600
            Pred(2, rank: 2, score: 0.1, odds: 5m),    // negative edge: no bet
            Pred(3, rank: 3, score: 0.2, odds: 20m),   // above the odds cap
        };

        Assert.Equal([("1", 600m)], strategy.CalculateBets(predictions, 100m, currentBalance: 10000m));
        // At a balance of 99, the half-Kelly stake is 99 × 0.125 × 0.5 ≈ 6.2, which floors to 0 in
        // 100-yen units, so no bet is left.
        Assert.Empty(strategy.CalculateBets(predictions, 100m, currentBalance: 99m));
    }

    private static BacktestPrediction Pred(int umaban, int rank, double score, decimal odds = 0m) => new()
    {
        Umaban = umaban, PredictedRank = rank, Score = score, Probability = score, FinalOdds = odds,
    };
}
