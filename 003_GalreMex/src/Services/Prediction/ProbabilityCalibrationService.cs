/*
 * Builds per-horse win probabilities from model outputs and from market odds, and blends the two.
 * Scratched horses are excluded from both. CalculateModelProbabilities delegates to
 * ModelProbabilityNormalizer. BlendProbabilities combines the two dictionaries by key and rescales
 * the result to sum to one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.Prediction;

public static class ProbabilityCalibrationService
{
    /// <summary>
    /// モデルのスコアから確率を算出する。
    /// 市場オッズへのフォールバックは行わない。
    /// </summary>
    public static Dictionary<int, double> CalculateModelProbabilities(
        IReadOnlyList<HorsePrediction> horses,
        TaskType taskType,
        double temperature = 1.0,
        TargetType? targetType = null,
        ScoreDirection? scoreDirection = null)
    {
        // Scratched horses are removed before normalising, so they get no entry in the result.
        var valid = horses.Where(h => !h.IsScratched).ToList();
        if (valid.Count == 0) return new Dictionary<int, double>();

        return ModelProbabilityNormalizer.Normalize(
            valid.Select(h => (h.Umaban, h.Score, h.RawProbability)),
            taskType,
            temperature,
            targetType,
            scoreDirection);
    }

    /// <summary>
    /// 市場オッズ理論値確率 P(h) = (1/odds_h) / Σ_i(1/odds_i)。
    /// </summary>
    public static Dictionary<int, double> CalculateOddsMarketProbabilities(IReadOnlyList<HorsePrediction> horses)
    {
        var result = new Dictionary<int, double>();
        // Only horses with positive odds count. Odds of 2 and 4 give inverses 0.5 and 0.25, with a
        // sum of 0.75, producing probabilities of about 0.667 and 0.333.
        var valid = horses.Where(h => !h.IsScratched && h.Odds.HasValue && h.Odds.Value > 0m).ToList();
        if (valid.Count == 0) return result;

        // オッズの逆数を総和で割って確率分布にする:
        //   P(h) = (1/odds_h) / Σ_k (1/odds_k)
        var sumInv = valid.Sum(h => 1.0 / (double)h.Odds!.Value);
        if (sumInv <= 0) return result;

        foreach (var h in valid)
        {
            result[h.Umaban] = 1.0 / (double)h.Odds!.Value / sumInv;
        }
        return result;
    }

    /// <summary>
    /// モデル確率と市場確率を線形に加重平均して新しい確率を作る。
    ///     P(h) = α·P_model(h) + (1−α)·P_odds(h)
    /// 総和を1に戻す。α=1=純モデル、α=0=純市場。
    /// 市場確率のない馬はモデル確率をそのまま使う。
    /// </summary>
    public static Dictionary<int, double> BlendProbabilities(
        Dictionary<int, double> modelProbabilities,
        Dictionary<int, double> oddsProbabilities,
        double alpha = 1.0)
    {
        // Alpha is clamped to the range 0 to 1.
        alpha = Math.Max(0, Math.Min(1, alpha));
        if (oddsProbabilities == null || oddsProbabilities.Count == 0)
        {
            // A copy is returned so callers do not share the input dictionary.
            return new Dictionary<int, double>(modelProbabilities);
        }

        var blended = new Dictionary<int, double>();
        const double epsilon = 1e-12;

        // Only keys in the model dictionary appear in the result; horses found only in the odds
        // dictionary are dropped. With alpha 0.5, pModel 0.4 and pOdds 0.2 give 0.3.
        foreach (var (uma, pModel) in modelProbabilities)
        {
            if (oddsProbabilities.TryGetValue(uma, out var pOdds))
            {
                blended[uma] = alpha * pModel + (1 - alpha) * pOdds;
            }
            else
            {
                blended[uma] = pModel;
            }
        }

        // 正規化して総和を 1 に揃える
        var sum = blended.Values.Sum();
        // The sum drifts from one when some horses lack odds. With model {1:0.5, 2:0.5}, odds
        // {1:1.0} and alpha 0.5, the blend is 0.75 and 0.5 (sum 1.25), which rescales to 0.6 and
        // 0.4.
        if (sum > 0 && Math.Abs(sum - 1.0) > epsilon)
        {
            foreach (var key in blended.Keys.ToList())
            {
                blended[key] /= sum;
            }
        }
        return blended;
    }

}
