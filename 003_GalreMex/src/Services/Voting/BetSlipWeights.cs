namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目ごとにかける比率 (配分 / weight) を, 配分方法 (<see cref="BetSlipAllocationMode"/>) ごとに計算する.
/// 純関数の集まり.
///
/// 各モードの式:
/// - 均等額 (Equal) : 全ての比率を 1 とする.
/// - 払戻均等 (EqualPayout) : 比率 = 1 / 下限オッズ. 結果, 購入金額 ×下限オッズ が全ての点で同じになる
///                    (どれが当たっても払戻がほぼ同じ). オッズが無い買い目 (= 下限オッズ 0 以下) があれば,
///                    その式は使えないと理由を返す.
/// - 推定勝率比 (Probability) : 比率 = 推定勝率 (0.0-1.0). オッズは見ない. 推定勝率が無い買い目があれば,
///                    その式は使えないと理由を返す.
/// - ケリー基準 (Kelly) : 比率 w = max(0, (p×d − 1) / (d − 1)). 期待値 p×d が 1 以下なら w = 0.
///                    全ての点で w が 0 (= 推奨なし) のときは, 全ての比率を 1 とし, その旨を注記する.
/// </summary>
public static class BetSlipWeights
{
    /// <summary>表示名.</summary>
    public static string GetLabel(BetSlipAllocationMode mode) => mode switch
    {
        BetSlipAllocationMode.Equal => "均等額",
        BetSlipAllocationMode.EqualPayout => "払戻均等",
        BetSlipAllocationMode.Probability => "推定勝率比",
        BetSlipAllocationMode.Kelly => "推奨賭け金比 (ケリー)",
        _ => mode.ToString(),
    };

    /// <summary>選択中のモードの説明 (画面の補足欄に書く文).</summary>
    public static string GetDescription(BetSlipAllocationMode mode) => mode switch
    {
        BetSlipAllocationMode.Equal => "全ての買い目に同じ金額を配ります。",
        BetSlipAllocationMode.EqualPayout =>
            "どれが当たっても払戻がほぼ同じになるよう、オッズの低い買い目に多く配ります (複勝・ワイドは下限オッズ)。",
        BetSlipAllocationMode.Probability => "推定勝率の高い買い目に多く配ります (オッズは見ません)。",
        BetSlipAllocationMode.Kelly => "ケリー基準の比率で配ります。期待値が1を超えない買い目は100円だけです。",
        _ => string.Empty,
    };

    /// <summary>
    /// <paramref name="points"/> の各点を比に変換する. 出力の順序は入力の順序と対応する.
    /// いずれのモードも, 入力の全ての点に対して比をちょうど 1 つ返す (前提が満たせずに使えない場合は null).
    /// </summary>
    /// <param name="points">点のオッズと推定的中確率の並び (順序は差し替えない).</param>
    public static BetSlipWeightResult Compute(
        BetSlipAllocationMode mode,
        IReadOnlyList<(double? ProbabilityEstimate, decimal? OddsMin)> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        switch (mode)
        {
            case BetSlipAllocationMode.EqualPayout:
                // `is not > 0m` catches null as well as zero or negative odds, so the division
                // below can never divide by zero.
                if (points.Any(p => p.OddsMin is not > 0m))
                {
                    return Unavailable(points.Count, "オッズが無い買い目があるため、払戻均等では配分できません。");
                }

                // Example: odds 2 and 4 give weights 0.5 and 0.25, so stake × odds is the same for
                // both tickets.
                return new(points.Select(p => (decimal?)(1m / p.OddsMin!.Value)).ToList(), Notice: null, UnavailableReason: null);

            case BetSlipAllocationMode.Probability:
                // NaN passes the pattern checks because its comparisons are false, so it is tested
                // separately. Values above 1 are clamped to 1 later.
                if (points.Any(p => p.ProbabilityEstimate is null or < 0 || double.IsNaN(p.ProbabilityEstimate.Value)))
                {
                    return Unavailable(points.Count, "推定勝率が無い買い目があるため、推定勝率比では配分できません。");
                }

                return new(points.Select(p => (decimal?)ToDecimal(p.ProbabilityEstimate!.Value)).ToList(), Notice: null, UnavailableReason: null);

            case BetSlipAllocationMode.Kelly:
                var kelly = points.Select(p => (decimal?)KellyFraction(p.ProbabilityEstimate, p.OddsMin)).ToList();
                // The Count > 0 check lets an empty slip return an empty list with no note. When
                // every fraction is zero, equal weights are used instead of all-zero ones.
                if (points.Count > 0 && kelly.All(k => k is not > 0m))
                {
                    // The note tells apart a slip with no usable odds at all from one where odds
                    // exist but no ticket has an expected value above 1.
                    var notice = points.All(p => p.OddsMin is not > 0m)
                        ? "オッズが無いため、推奨賭け金比ではなく均等に配分します。"
                        : "期待値が1を超える買い目が無いため、均等に配分します。";

                    return new(
                        Enumerable.Repeat<decimal?>(1m, points.Count).ToList(),
                        Notice: notice,
                        UnavailableReason: null);
                }

                return new(kelly, Notice: null, UnavailableReason: null);

            default:
                // This covers Equal and any undefined enum value.
                return new(Enumerable.Repeat<decimal?>(1m, points.Count).ToList(), Notice: null, UnavailableReason: null);
        }
    }

    /// <summary>ケリー基準の全額比 w = (p×d − 1) / (d − 1) を 0 以上にして返す. 条件が満たせないときは 0.</summary>
    private static decimal KellyFraction(double? probability, decimal? odds)
    {
        // Odds must exceed 1, or d − 1 is zero or negative and the division fails or flips sign.
        // Example: p = 0.3, d = 5 gives (1.5 − 1) / 4 = 0.125.
        if (probability is null or <= 0 || double.IsNaN(probability.Value) || odds is not > 1m)
        {
            return 0m;
        }

        var p = ToDecimal(probability.Value);
        var d = odds.Value;
        var fraction = (p * d - 1m) / (d - 1m);

        return fraction > 0m ? fraction : 0m;
    }

    /// <summary>推定的中確率 (0.0-1.0 想定) を 0-1 にまとめて小数にする. 有限でない値は 0.</summary>
    private static decimal ToDecimal(double value)
    {
        // Non-finite values map to 0 rather than being clamped to 1, and the clamp keeps the
        // decimal cast in range.
        return double.IsFinite(value) ? (decimal)Math.Clamp(value, 0d, 1d) : 0m;
    }

    /// <summary>比を出せない (使えないモードを選んでいる) との理由を, 全部の買い目への null にまとめる.</summary>
    private static BetSlipWeightResult Unavailable(int count, string reason) =>
        new(Enumerable.Repeat<decimal?>(null, count).ToList(), Notice: null, UnavailableReason: reason);
}
