/*
 * Places win bets sized by fractional Kelly on the current balance, limited to horses whose final
 * odds fall inside a configured range. Only the balance-aware CalculateBets produces bets. Each
 * candidate's stake comes from KellyStakeCalculator.CalculateStake, stakes under 100 are dropped,
 * and the remaining list goes through KellyStakeCalculator.ApplyBankrollCap with the same balance.
 * The constructor validates all three parameters, and Id encodes them exactly, so different
 * fractions or bounds give different ids. Returns are settled from the HR win payout or from the
 * predictions.
 */
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Staking;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 期待値×ケリー資金配分戦略
/// 期待値単勝戦略で、賭け金を「現在残高×分数ケリー比率」に変動させる戦略。
/// </summary>
public class KellyExpectedValueWinStrategy : BettingStrategyBase
{
    /// <summary>
    /// Smallest amount in yen. It is both the minimum balance needed to bet at all and the minimum
    /// per-horse stake that is kept.
    /// </summary>
    private const decimal MinUnit = 100m;

    /// <summary>
    /// 分数ケリー係数
    /// </summary>
    public decimal Fraction { get; }

    /// <summary>
    /// オッズ下限（この値以上の馬を対象とする）
    /// </summary>
    public decimal OddsMin { get; }

    /// <summary>
    /// オッズ上限（この値以下の馬を対象とする）
    /// </summary>
    public decimal OddsMax { get; }

    public KellyExpectedValueWinStrategy(
        decimal fraction = 0.25m,
        decimal oddsMin = 0m,
        decimal oddsMax = 999.9m)
    {
        // Checks run in this order. For example, a fraction of 0 fails here before the odds are
        // examined, while oddsMin 20 with oddsMax 10 passes the individual range checks and fails
        // the last one.
        if (fraction < 0.01m || fraction > 1.0m)
            throw new System.ArgumentOutOfRangeException(nameof(fraction), fraction, "フラクションは0.01〜1.0の範囲で指定してください。");
        if (oddsMin < 0m || oddsMin > 999.9m)
            throw new System.ArgumentOutOfRangeException(nameof(oddsMin), oddsMin, "オッズ下限は0〜999.9の範囲で指定してください。");
        if (oddsMax < 0m || oddsMax > 999.9m)
            throw new System.ArgumentOutOfRangeException(nameof(oddsMax), oddsMax, "オッズ上限は0〜999.9の範囲で指定してください。");
        if (oddsMin > oddsMax)
            throw new System.ArgumentOutOfRangeException(nameof(oddsMin), oddsMin, "オッズ下限は上限以下で指定してください。");

        Fraction = fraction;
        OddsMin = oddsMin;
        OddsMax = oddsMax;
    }

    /// <inheritdoc/>
    public override string Id => GenerateId(Fraction, OddsMin, OddsMax);

    /// <inheritdoc/>
    public override string DisplayName => GenerateDisplayName(Fraction, OddsMin, OddsMax);

    /// <inheritdoc/>
    public override BetType BetType => BetType.Win;

    private static string GenerateId(decimal fraction, decimal oddsMin, decimal oddsMax)
    {
        var hasRange = oddsMin > 0m;
        var hasMax = oddsMax < 999.9m;

        // FormatExact keeps the exact decimal instead of truncating it. Fraction 0.25 with oddsMin
        // 2 and oddsMax 10 gives "kelly-ev-win-f0.25-2-10", and the defaults give
        // "kelly-ev-win-f0.25".
        var components = new List<string> { "kelly-ev-win", $"f{FormatExact(fraction)}" };
        if (hasRange && hasMax)
            components.Add($"{FormatExact(oddsMin)}-{FormatExact(oddsMax)}");
        else if (hasMax)
            components.Add($"max{FormatExact(oddsMax)}");
        else if (hasRange)
            components.Add($"min{FormatExact(oddsMin)}");

        return string.Join("-", components);
    }

    private static string FormatExact(decimal value)
    {
        // G29 with the invariant culture drops trailing zeros and always uses '.' as the decimal
        // separator, so the id does not depend on the machine's locale.
        return value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string GenerateDisplayName(decimal fraction, decimal oddsMin, decimal oddsMax)
    {
        var hasRange = oddsMin > 0m;
        var hasMax = oddsMax < 999.9m;

        // The fraction is shown as a percentage with at most one decimal place: 0.25 gives "f=25%"
        // and 0.125 gives "f=12.5%". The odds bounds in this name are truncated to int, unlike in
        // the Id.
        var parts = new List<string> { $"f={(fraction * 100):0.#}%" };
        if (hasRange && hasMax)
            parts.Add($"{(int)oddsMin}〜{(int)oddsMax}倍");
        else if (hasMax)
            parts.Add($"{(int)oddsMax}倍以下");
        else if (hasRange)
            parts.Add($"{(int)oddsMin}倍以上");

        return "期待値単勝(ケリー資金配分)（" + string.Join(", ", parts) + "）";
    }

    /// <inheritdoc/>
    public override IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet)
    {
        // 残高を受け取らない経路では賭けない
        return EmptyBets();
    }

    /// <inheritdoc/>
    public override IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet,
        decimal currentBalance)
    {
        if (predictions == null || predictions.Count == 0)
            return EmptyBets();

        // With less than MinUnit of balance the race is skipped without computing any stakes.
        if (currentBalance < MinUnit)
            return EmptyBets();

        var bets = new List<(string KumibanOrNumber, decimal Amount)>();

        foreach (var prediction in predictions)
        {
            // Only the OddsMin/OddsMax range filters horses before the stake calculation.
            var odds = prediction.FinalOdds;

            // オッズフィルタ
            if (odds < OddsMin)
                continue;
            if (odds > OddsMax)
                continue;

            var probability = (decimal)prediction.Probability;

            // ケリー資金配分額を算出
            var stake = KellyStakeCalculator.CalculateStake(currentBalance, probability, odds, Fraction);
            // Stakes below 100 yen are dropped rather than rounded up, so a horse the calculator
            // sizes below the minimum gets no bet.
            if (stake < MinUnit)
                continue;

            bets.Add((prediction.Umaban.ToString(), stake));
        }

        if (bets.Count == 0)
            return EmptyBets();

        // The capping step receives the whole list and the same balance the stakes were computed
        // from, and its result is returned unchanged.
        return KellyStakeCalculator.ApplyBankrollCap(bets, currentBalance);
    }

    /// <inheritdoc/>
    public override decimal CalculateReturn(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        JvLinkWrapper.Models.HR payout)
    {
        if (bets == null || bets.Count == 0 || payout == null)
            return 0;

        var tansyoItems = JvLinkWrapper.Contracts.Utils.PayoutParser.ParseTansyo(payout.PayoutTansyo);
        if (tansyoItems == null || tansyoItems.Count == 0)
            return 0;

        decimal totalReturn = 0;

        foreach (var bet in bets)
        {
            var hit = tansyoItems.FirstOrDefault(p => p.Kumiban == bet.KumibanOrNumber);
            if (hit != null && hit.IsValid)
            {
                // hit.Amount は100円あたりの払戻額（JV-Data形式）。bet.Amount/100 で割って積算。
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
            if (int.TryParse(bet.KumibanOrNumber, out int targetUmaban))
            {
                var hit = predictions.FirstOrDefault(p => p.Umaban == targetUmaban);
                // The bet pays only when the first prediction with that horse number won and has
                // positive odds. The stake is multiplied by the final odds, so odds of 2.8 on a
                // 500-yen stake return 1400.
                if (hit != null && hit.ActualRank == 1 && hit.FinalOdds > 0)
                {
                    totalReturn += hit.FinalOdds * bet.Amount;
                }
            }
        }

        return totalReturn;
    }
}
