/*
 * Pure Kelly-criterion stake math in 100-yen units with no stored state. KellyRatio gives the edge
 * ratio, and CalculateStake multiplies the bankroll by that ratio and a caller-given fraction,
 * then floors the result to 100. ApplyBankrollCap shrinks one race's whole set of stakes
 * proportionally when their sum exceeds the bankroll.
 */
namespace GalreMex.Services.Staking;

/// <summary>
/// 推奨額（Kelly 基準のバンクロール比例配分）の純粋計算。
///
/// - 入力 Probability は正規化済み確率 [0,1]。
/// - 計算額は 100円単位に切り下げる（IPAT 単勝は1点100円単位）。100円未満は 0。
/// - バンクロールが 100円未満なら推奨額は 0。
/// </summary>
public static class KellyStakeCalculator
{
    /// <summary>IPAT 単勝の購入単位（1点100円単位）。</summary>
    public const decimal MinUnit = 100m;

    /// <summary>
    /// Kelly 比率 f* = (p × odds − 1) / (odds − 1)。負になる場合は 0。
    /// odds が 1.0 以下（分母が 0 以下）の場合も 0。
    /// </summary>
    public static decimal KellyRatio(decimal probability, decimal odds)
    {
        // Odds at or below 1.0 would make the denominator zero or negative, so they return 0
        // before any division.
        if (odds <= 1.0m)
        {
            return 0m;
        }

        var denominator = odds - 1m;
        // Example: p = 0.25, odds = 5 gives (1.25 − 1) / 4 = 0.0625. With p = 0.2 the numerator is
        // 0, so the ratio becomes 0.
        var ratio = (probability * odds - 1m) / denominator;
        return ratio > 0m ? ratio : 0m;
    }

    /// <summary>
    /// 推奨額を計算する。バンクロールまたは計算額が購入単位（100円）未満なら 0。
    /// </summary>
    public static decimal CalculateStake(decimal bankroll, decimal probability, decimal odds, decimal fraction)
    {
        if (bankroll < MinUnit)
        {
            return 0m;
        }

        var ratio = KellyRatio(probability, odds);
        if (ratio <= 0m)
        {
            return 0m;
        }

        // Example: bankroll 100000, ratio 0.0625 and fraction 0.5 give 3125, which is floored to
        // 3100. Fraction is used as given, with no range check.
        var amount = bankroll * ratio * fraction;
        return FloorTo100(amount);
    }

    /// <summary>
    /// レース単位のバンクロール上限を適用する。
    ///
    /// 候補の推奨額合計がバンクロール以下なら候補をそのまま返す。超えた場合だけ、合計に占める
    /// 割合を保ったままバンクロール以下に収まるよう比例縮小し、100円単位に切り下げる。
    /// 比例縮小で購入単位（100円）に満たなくなる候補は除外する。
    /// </summary>
    /// <param name="candidates">出走馬ごとの候補（Key は呼び出し側の識別キー。ここでは解釈しない）。</param>
    /// <param name="bankroll">現在のバンクロール。</param>
    /// <returns>上限適用後の候補（元の順序を保持。除外された候補は含まない）。</returns>
    public static IReadOnlyList<(string Key, decimal Amount)> ApplyBankrollCap(
        IReadOnlyList<(string Key, decimal Amount)>? candidates,
        decimal bankroll)
    {
        if (candidates == null || candidates.Count == 0)
        {
            return Array.Empty<(string Key, decimal Amount)>();
        }

        var total = candidates.Sum(c => c.Amount);
        // When the sum fits, the same list instance comes back and its amounts are not floored
        // again.
        if (total <= bankroll)
        {
            return candidates;
        }

        // Example: amounts 3000 and 2000 with bankroll 4000 give ratio 0.8, so the amounts become
        // 2400 and 1600. Flooring each amount separately can leave the capped sum below the
        // bankroll.
        var ratio = bankroll / total;
        var capped = new List<(string Key, decimal Amount)>();
        foreach (var c in candidates)
        {
            var amount = FloorTo100(c.Amount * ratio);
            // A candidate whose scaled amount floors below 100 is dropped, so the result can be
            // shorter than the input, or even empty.
            if (amount >= MinUnit)
            {
                capped.Add((c.Key, amount));
            }
        }

        return capped;
    }

    /// <summary>100円の倍数に切り下げる。0 以下は 0。</summary>
    private static decimal FloorTo100(decimal amount)
    {
        if (amount <= 0m)
        {
            return 0m;
        }

        // Example: 3125 / 100 = 31.25, floored to 31, times 100 = 3100.
        return Math.Floor(amount / MinUnit) * MinUnit;
    }
}
