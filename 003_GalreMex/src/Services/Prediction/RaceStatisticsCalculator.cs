/*
 * Computes race-level summary numbers from per-horse predictions: score spread, expected-value
 * spread and maximum, effective field size, and model-versus-market divergence. Each method
 * ignores scratched horses, and the odds-based ones also ignore horses without positive odds. Each
 * returns null when too few horses remain for the figure to mean anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.Prediction;

public static class RaceStatisticsCalculator
{
    /// <summary>
    /// スコア分散: 本命レース判定用。差がつきやすいかどうか
    /// </summary>
    public static double? CalculateScoreVariance(IReadOnlyList<HorsePrediction> horses)
    {
        var valid = horses.Where(h => !h.IsScratched).ToList();
        if (valid.Count < 2) return null;

        var mean = valid.Average(h => h.Score);
        // This is population variance, dividing by n: scores 1 and 3 have mean 2 and variance 1.
        return valid.Average(h => (h.Score - mean) * (h.Score - mean));
    }

    /// <summary>
    /// 期待値分布分散: ヒモ抜け判定用
    /// </summary>
    public static double? CalculateExpectedValueVariance(IReadOnlyList<HorsePrediction> horses)
    {
        var valid = horses.Where(h => !h.IsScratched && h.Odds.HasValue && h.Odds.Value > 0).ToList();
        if (valid.Count < 2) return null;

        // Expected value is probability times odds; p 0.25 at odds 5 gives 1.25.
        var evs = valid.Select(h => h.NormalizedProbability * (double)h.Odds!.Value).ToList();
        var mean = evs.Average();
        return evs.Average(ev => (ev - mean) * (ev - mean));
    }

    /// <summary>
    /// 最大期待値: 軸候補明確度
    /// </summary>
    public static double? CalculateMaxExpectedValue(IReadOnlyList<HorsePrediction> horses)
    {
        var valid = horses.Where(h => !h.IsScratched && h.Odds.HasValue && h.Odds.Value > 0).ToList();
        if (valid.Count == 0) return null;

        // Only one horse with positive odds is needed here, unlike the variance methods.
        return valid.Max(h => h.NormalizedProbability * (double)h.Odds!.Value);
    }

    /// <summary>
    /// 実効頭数 (1 / Σ p²)
    /// </summary>
    public static double? CalculateEffectiveNumberOfHorses(IReadOnlyList<HorsePrediction> horses)
    {
        var valid = horses.Where(h => !h.IsScratched).ToList();
        if (valid.Count < 2) return null;

        // Probabilities are rescaled over the remaining horses because they may not sum to one
        // once scratched horses are excluded.
        double sumProb = valid.Sum(h => h.NormalizedProbability);
        if (sumProb <= 0) return null;

        // 正規化確率二乗和
        double sumSquares = valid.Sum(h =>
        {
            var p = h.NormalizedProbability / sumProb;
            return p * p;
        });

        // The negated test also rejects NaN.
        if (!(sumSquares > 0)) return null;

        // 実効頭数 = 1 / Σ p²
        return 1.0 / sumSquares;
    }

    /// <summary>
    /// KL ダイバージェンス: モデル確率と市場確率の分布の分岐度
    /// D_KL(P_model || P_market) = Σ_i p_i * ln(p_i / q_i)
    /// </summary>
    public static double? CalculateKLDivergence(IReadOnlyList<HorsePrediction> horses)
    {
        var valid = horses.Where(h => !h.IsScratched && h.Odds.HasValue && h.Odds.Value > 0).ToList();
        if (valid.Count < 2) return null;

        // 正規化確率合計でスケール
        double sumModel = valid.Sum(h => h.NormalizedProbability);
        if (sumModel <= 0) return null;

        // 市場確率: 1/odds to normalize
        double sumMarket = valid.Sum(h => 1.0 / (double)h.Odds!.Value);
        if (sumMarket <= 0) return null;

        double kl = 0;
        foreach (var h in valid)
        {
            var pModel = h.NormalizedProbability / sumModel;
            var pMarket = 1.0 / (double)h.Odds!.Value / sumMarket;

            // Terms with zero model probability are skipped, matching the limit 0·ln 0 = 0.
            // Identical distributions give 0.
            if (pModel > 0 && pMarket > 0)
            {
                kl += pModel * Math.Log(pModel / pMarket);
            }
        }

        return kl;
    }
}
