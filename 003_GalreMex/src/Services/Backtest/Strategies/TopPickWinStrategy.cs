/*
 * Stakes unitBet on a single horse: the first prediction with rank 1, or else the highest score.
 * The bet is priced either from the parsed HR win payouts or from that prediction's own finishing
 * rank and final odds.
 */
using System.Collections.Generic;
using System.Linq;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 予測1位の単勝を1点買う戦略
/// </summary>
public class TopPickWinStrategy : BettingStrategyBase
{
    public override string Id => "top-pick-win";
    public override string DisplayName => "単勝1点（予測1位）";
    public override BetType BetType => BetType.Win;

    public override IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet)
    {
        if (predictions == null || predictions.Count == 0)
            return EmptyBets();

        // 予測順位1位を取得（PredictedRank == 1 がない場合はスコア最大を採用）
        var topPick = predictions.FirstOrDefault(p => p.PredictedRank == 1);
        if (topPick == null)
        {
            // Ties on Score keep the earlier prediction because OrderByDescending is stable.
            topPick = predictions.OrderByDescending(p => p.Score).FirstOrDefault();
        }

        if (topPick == null)
            return EmptyBets();

        return new List<(string, decimal)>
        {
            (topPick.Umaban.ToString(), unitBet)
        };
    }

    public override decimal CalculateReturn(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        HR payout)
    {
        if (bets == null || bets.Count == 0 || payout == null)
            return 0;

        var payoutItems = PayoutParser.ParseTansyo(payout.PayoutTansyo);
        if (payoutItems == null || payoutItems.Count == 0)
            return 0;

        decimal totalReturn = 0;
        foreach (var bet in bets)
        {
            // Matching is by string equality between the Umaban text and the entry's Kumiban. The
            // first match wins, and an entry failing IsValid contributes nothing.
            var matched = payoutItems.FirstOrDefault(p => p.Kumiban == bet.KumibanOrNumber);
            if (matched != null && matched.IsValid)
            {
                // HRのPayoutTansyoは百円単位の払戻額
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
            // Pays only when the horse actually finished first with positive odds. The return is
            // odds times the full stake, so 4.2 on 200 gives 840, rather than the per-100 scaling
            // used in CalculateReturn.
            if (matched != null && matched.ActualRank == 1 && matched.FinalOdds > 0)
            {
                totalReturn += (matched.FinalOdds * bet.Amount);
            }
        }

        return totalReturn;
    }
}
