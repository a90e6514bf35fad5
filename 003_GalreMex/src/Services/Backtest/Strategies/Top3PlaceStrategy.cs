/*
 * Picks up to three horses and stakes unitBet on each as a place bet. It then prices those bets
 * either from a parsed HR payout record or from per-prediction results. Selection prefers
 * predicted ranks 1 to 3 and falls back to the highest scores only when no prediction has such a
 * rank.
 */
using System.Collections.Generic;
using System.Linq;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 予測上位3頭の複勝を1点ずつ買う戦略
/// </summary>
public class Top3PlaceStrategy : BettingStrategyBase
{
    public override string Id => "top3-place";
    public override string DisplayName => "複勝3点（予測上位3頭）";
    public override BetType BetType => BetType.Place;

    public override IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet)
    {
        if (predictions == null || predictions.Count == 0)
            return EmptyBets();

        // まず PredictedRank で上位3頭を試す
        var top3 = predictions
            .Where(p => p.PredictedRank >= 1 && p.PredictedRank <= 3)
            .OrderBy(p => p.PredictedRank)
            .ToList();

        // PredictedRank が1〜3の馬がいない場合はスコア降順にフォールバック
        if (top3.Count == 0)
        {
            top3 = predictions
                .OrderByDescending(p => p.Score)
                .Take(3)
                .ToList();
        }

        if (top3.Count == 0)
            return EmptyBets();

        var result = new List<(string, decimal)>();
        // Take(3) caps the bets even when duplicate ranks let more than three predictions through
        // the rank filter. OrderBy is stable, so tied predictions keep their input order.
        foreach (var pred in top3.Take(3))
        {
            // The bet key is the Umaban as text; CalculateReturn matches it by string equality
            // against each payout entry's Kumiban.
            result.Add((pred.Umaban.ToString(), unitBet));
        }

        return result;
    }

    public override decimal CalculateReturn(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        HR payout)
    {
        if (bets == null || bets.Count == 0 || payout == null)
            return 0;

        var payoutItems = PayoutParser.ParseFukusyo(payout.PayoutFukusyo);
        if (payoutItems == null || payoutItems.Count == 0)
            return 0;

        decimal totalReturn = 0;
        foreach (var bet in bets)
        {
            // Only the first payout entry with the same key is used, and entries failing IsValid
            // add nothing.
            var matched = payoutItems.FirstOrDefault(p => p.Kumiban == bet.KumibanOrNumber);
            if (matched != null && matched.IsValid)
            {
                // The payout amount is scaled per 100 of stake. For example, a payout of 150 on a
                // 300 stake adds 150 × 3 = 450.
                totalReturn += matched.Amount * (bet.Amount / 100m);
            }
        }

        return totalReturn;
    }

    public override decimal CalculateReturnFromPredictions(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        IReadOnlyList<BacktestPrediction> predictions)
    {
        if (bets == null || bets.Count == 0 || predictions == null || predictions.Count == 0)
            return 0;

        decimal totalReturn = 0;
        foreach (var bet in bets)
        {
            // Non-numeric keys are skipped because predictions are matched by integer Umaban.
            if (!int.TryParse(bet.KumibanOrNumber, out var targetUmaban)) continue;

            var matched = predictions.FirstOrDefault(p => p.Umaban == targetUmaban);
            if (matched != null && matched.IsPlace)
            {
                // The actual payout per 100 takes precedence. Otherwise the average place odds are
                // multiplied by the full stake, so odds of 2.5 on 100 give 250.
                if (matched.ActualPlacePayout > 0)
                {
                    totalReturn += matched.ActualPlacePayout * (bet.Amount / 100m);
                }
                else if (matched.PlaceOddsAverage > 0)
                {
                    totalReturn += matched.PlaceOddsAverage * bet.Amount;
                }
            }
        }

        return totalReturn;
    }
}
