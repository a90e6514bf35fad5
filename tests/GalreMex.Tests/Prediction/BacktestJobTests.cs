/*
 * Runs two backtest strategies over the sample race days and compares them with figures computed
 * from the official payouts. For each race the test collects the horses, the latest odds and the
 * payout record. It builds predictions with the favourite-win baseline, and at the same time adds
 * up the hits and returns that betting on the favourite, or placing the top three favourites,
 * would give. BacktestService then runs top-pick-win and top3-place on those predictions, and its
 * totals must match the test's own sums.
 */
using System.Reflection;
using GalreMex.Services;
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.Baselines;
using GalreMex.Services.Backtest.Models;
using JvLinkWrapper.Contracts.Utils;

namespace GalreMex.Tests.Prediction;

public class BacktestJobTests
{
    [Fact]
    public async Task Top_pick_win_and_top3_place_over_the_sample_days_return_the_payouts_of_the_picks()
    {
        var db = await SampleRaceDb.CreateAsync();
        var races = await db.GetRacesByDateRangeAsync("20251004", "20251012");
        var generator = new Fav1WinBaselineGenerator();
        var predictions = new Dictionary<string, List<BacktestPrediction>>();
        int expectedHits = 0, placeHits = 0;
        decimal expectedReturn = 0m, placeReturn = 0m;
        foreach (var race in races)
        {
            var horses = await db.GetHorsesByRaceIdAsync(race.Id);
            var o1 = (await db.GetLatestO1OddsAsync(race.Id))!;
            var hr = (await db.GetPayoutByRaceIdAsync(race.Id))!;
            var (win, placeMin, placeMax) = BacktestOddsCollector.CollectOdds(o1);
            // Predictions are keyed by race id, which is how RunBacktestAsync receives them.
            predictions[race.Id] = generator.GeneratePredictions(
                race.Id, horses, o1, win, placeMin, placeMax, BacktestOddsCollector.CollectPlacePayouts(hr.PayoutFukusyo));

            // The expected figures come from the official payouts (HR), per 100 yen.
            var favourite = horses.Single(h => o1.GetTanshoPopularity(h.Umaban) == 1).Umaban.ToString();
            // Each sample race has exactly one win payout, so Single holds.
            var tansho = PayoutParser.ParseTansyo(hr.PayoutTansyo).Single();
            if (tansho.Kumiban == favourite)
            {
                expectedHits++;
                expectedReturn += tansho.Amount;
            }
            // Popularity 1 to 3 are the three favourites. A race counts as one place hit however
            // many of them placed, but every place payout is added to the return.
            var top3 = horses.Where(h => o1.GetTanshoPopularity(h.Umaban) is >= 1 and <= 3).Select(h => h.Umaban.ToString()).ToList();
            var placed = PayoutParser.ParseFukusyo(hr.PayoutFukusyo).Where(p => top3.Contains(p.Kumiban)).ToList();
            placeHits += placed.Count > 0 ? 1 : 0;
            placeReturn += placed.Sum(p => p.Amount);
        }

        // The race data service is never read here, so any call to it throws.
        var service = new BacktestService(UnusedRaceData(), new BettingStrategyFactory());
        var result = await service.RunBacktestAsync(new BacktestConfig { StrategyId = "top-pick-win", UnitBet = 100m }, predictions);

        // 48 races at 100 yen each make 4,800 yen. 20 hits return 3,460, so the hit rate is 20/48
        // ≈ 0.4167 and the return rate is 3460/4800 ≈ 0.7208.
        Assert.Equal(48, result.TotalRaces);
        Assert.Equal(48, result.TotalBets);
        Assert.Equal(4800m, result.TotalInvestment);
        Assert.Equal((20, 3460m), (expectedHits, expectedReturn));
        Assert.Equal((expectedHits, expectedReturn), (result.Hits, result.TotalReturn));
        Assert.Equal(20.0 / 48, result.HitRate, 6);
        Assert.Equal(3460.0 / 4800, result.ReturnRate, 6);
        // The curve starts from 10,000 yen, so it ends at 10,000 − 4,800 + 3,460 = 8,660.
        Assert.Equal(10000m - 4800m + 3460m, result.ReturnCurve[^1].Balance);

        var place = await service.RunBacktestAsync(new BacktestConfig { StrategyId = "top3-place", UnitBet = 100m }, predictions);

        // Three place bets per race over 48 races make 144 bets, or 14,400 yen.
        Assert.Equal((144, 14400m), (place.TotalBets, place.TotalInvestment));
        Assert.True(placeHits > expectedHits && placeReturn > 0m);
        Assert.Equal((placeHits, placeReturn), (place.Hits, place.TotalReturn));
        Assert.Equal((double)(placeReturn / 14400m), place.ReturnRate, 6);
    }

    // BacktestService keeps the race data service but reads nothing from it; any call fails the test.
    private static IRaceDataService UnusedRaceData() => DispatchProxy.Create<IRaceDataService, FailingProxy>();

    /// <summary>
    /// DispatchProxy.Create needs a non-sealed class with a parameterless constructor, so this
    /// class is declared that way.
    /// </summary>
    public class FailingProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => throw new InvalidOperationException($"unexpected call: {targetMethod?.Name}");
    }
}
