/*
 * Selects win bets on every horse whose final odds lie inside a configurable range and whose
 * predicted win probability times odds is strictly above a threshold, staking the same unit on
 * each. Id and DisplayName are rebuilt from the three parameters on each access. Returns are
 * computed either from the parsed win payout of an HR record or, without payout data, from the
 * predictions' own final odds and actual finishing rank.
 */
using System.Collections.Generic;
using System.Linq;
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 期待値ベース単勝戦略（パラメータ付き）
/// 予測勝率×オッズ ＞ 閾値 の馬を対象に単勝を均等掛けする
/// </summary>
public class ExpectedValueWinStrategy : BettingStrategyBase
{
    /// <summary>
    /// オッズ下限（この値以上の馬を対象とする）
    /// </summary>
    public decimal OddsMin { get; }

    /// <summary>
    /// オッズ上限（この値以下の馬を対象とする）
    /// </summary>
    public decimal OddsMax { get; }

    /// <summary>
    /// 期待値閾値（この値より大きい場合に賭ける）
    /// </summary>
    public decimal EvThreshold { get; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="oddsMin">オッズ下限</param>
    /// <param name="oddsMax">オッズ上限</param>
    /// <param name="evThreshold">期待値閾値</param>
    public ExpectedValueWinStrategy(decimal oddsMin = 0.0m, decimal oddsMax = 999.9m, decimal evThreshold = 1.0m)
    {
        OddsMin = oddsMin;
        OddsMax = oddsMax;
        EvThreshold = evThreshold;
    }

    /// <inheritdoc/>
    public override string Id => GenerateId(OddsMin, OddsMax, EvThreshold);

    /// <inheritdoc/>
    public override string DisplayName => GenerateDisplayName(OddsMin, OddsMax, EvThreshold);

    /// <inheritdoc/>
    public override BetType BetType => BetType.Win;

    /// <summary>
    /// パラメータからIDを生成する
    /// </summary>
    private static string GenerateId(decimal oddsMin, decimal oddsMax, decimal evThreshold)
    {
        // The defaults (oddsMin 0, oddsMax 999.9, threshold 1.0) count as unset and add nothing,
        // so the default instance's Id is just "ev-win". Bounds are truncated to int: oddsMin 2.5
        // with oddsMax 10 gives "ev-win-2-10".
        var hasRange = oddsMin > 0m;
        var hasMax = oddsMax < 999.9m;
        var hasEv = evThreshold != 1.0m;

        var components = new List<string> { "ev-win" };
        if (hasRange && hasMax)
            components.Add($"{(int)oddsMin}-{(int)oddsMax}");
        else if (hasMax)
            components.Add($"max{(int)oddsMax}");
        else if (hasRange)
            components.Add($"min{(int)oddsMin}");

        // The threshold is formatted with one decimal under the current culture; for example 1.2
        // with no odds bounds gives "ev-win-ev1.2".
        if (hasEv)
            components.Add($"ev{evThreshold:F1}");

        return string.Join("-", components);
    }

    /// <summary>
    /// パラメータから表示名を生成する
    /// </summary>
    private static string GenerateDisplayName(decimal oddsMin, decimal oddsMax, decimal evThreshold)
    {
        var hasRange = oddsMin > 0m;
        var hasMax = oddsMax < 999.9m;
        var hasEv = evThreshold != 1.0m;

        var parts = new List<string>();
        if (hasRange && hasMax)
            parts.Add($"{(int)oddsMin}〜{(int)oddsMax}倍");
        else if (hasMax)
            parts.Add($"{(int)oddsMax}倍以下");
        else if (hasRange)
            parts.Add($"{(int)oddsMin}倍以上");

        if (hasEv)
            parts.Add($"期待値>{evThreshold:F1}");

        // With all defaults the name is the plain label without any bracketed parts.
        if (parts.Count == 0)
            return "期待値単勝";

        return "期待値単勝（" + string.Join(", ", parts) + "）";
    }

    /// <inheritdoc/>
    public override IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet)
    {
        if (predictions == null || predictions.Count == 0)
            return EmptyBets();

        var bets = new List<(string KumibanOrNumber, decimal Amount)>();

        foreach (var prediction in predictions)
        {
            // Non-positive odds mean there is no usable odds value, so the horse is skipped before
            // the range and EV checks.
            if (prediction.FinalOdds <= 0)
                continue;
            if (prediction.FinalOdds < OddsMin)
                continue;
            if (prediction.FinalOdds > OddsMax)
                continue;

            // Example: probability 0.3 and odds 4.0 give an ev of 1.2, which is above the default
            // threshold of 1.0, so unitBet is placed on that horse number. An ev of exactly 1.0 is
            // not bet.
            var ev = (decimal)prediction.Probability * prediction.FinalOdds;
            if (ev <= EvThreshold)
                continue;

            // The key is the horse number as a plain integer string. CalculateReturn matches it
            // against the payout Kumiban, and CalculateReturnFromPredictions parses it back to an
            // int.
            bets.Add((prediction.Umaban.ToString(), unitBet));
        }

        return bets;
    }

    /// <inheritdoc/>
    public override decimal CalculateReturn(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        HR payout)
    {
        if (bets == null || bets.Count == 0 || payout == null)
            return 0;

        // Parses the win payout field of the HR record. When no items come back there is nothing
        // to match, so the return is 0.
        var tansyoItems = JvLinkWrapper.Contracts.Utils.PayoutParser.ParseTansyo(payout.PayoutTansyo);
        if (tansyoItems == null || tansyoItems.Count == 0)
            return 0;

        decimal totalReturn = 0;

        foreach (var bet in bets)
        {
            var hit = tansyoItems.FirstOrDefault(p => p.Kumiban == bet.KumibanOrNumber);
            if (hit != null && hit.IsValid)
            {
                // Payout amounts are per 100 yen staked: a payout of 350 on a 300-yen bet adds 350
                // × 3 = 1050. Entries whose IsValid is false are ignored.
                totalReturn += (decimal)hit.Amount * (bet.Amount / 100m);
            }
        }

        return totalReturn;
    }

    /// <inheritdoc/>
    public override decimal CalculateReturnFromPredictions(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        IReadOnlyList<BacktestPrediction> predictions)
    {
        if (bets == null || bets.Count == 0 || predictions == null || predictions.Count == 0)
            return 0;

        decimal totalReturn = 0;

        foreach (var bet in bets)
        {
            // Keys that don't parse as integers are skipped. Only the first prediction with that
            // horse number is checked, and it pays only when its ActualRank is 1 and its odds are
            // positive; odds of 3.5 on a 100-yen bet add 350.
            if (int.TryParse(bet.KumibanOrNumber, out int targetUmaban))
            {
                var hit = predictions.FirstOrDefault(p => p.Umaban == targetUmaban);
                if (hit != null && hit.ActualRank == 1 && hit.FinalOdds > 0)
                {
                    totalReturn += hit.FinalOdds * bet.Amount;
                }
            }
        }

        return totalReturn;
    }
}
