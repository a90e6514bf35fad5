/*
 * Turns per-entry model outputs into probabilities keyed by Uma, choosing the method from the task
 * type. Ranking scores and most regression scores go through a softmax over finite scores. For
 * regression, the sign is flipped when lower is better. Regression with a win-probability target,
 * and every other task type, rescale positive values by the power 1/temperature and divide by the
 * total. IsLowerScoreBetter decides score direction for both Normalize and OrderByScore, so
 * probabilities and ordering stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Prediction;

public static class ModelProbabilityNormalizer
{
    public static Dictionary<int, double> Normalize(
        IEnumerable<(int Uma, double Score, double Raw)> modelOutputs,
        TaskType taskType,
        double temperature = 1.0,
        TargetType? targetType = null,
        ScoreDirection? scoreDirection = null)
    {
        // The input is materialised once because it is read again by every branch; duplicate Uma
        // values make the later ToDictionary calls throw.
        var outputs = modelOutputs.ToList();
        if (outputs.Count == 0)
        {
            return new Dictionary<int, double>();
        }

        if (taskType == TaskType.Ranking)
        {
            return NormalizeFiniteScores(outputs, score => score, temperature);
        }

        if (taskType == TaskType.Regression)
        {
            if (targetType == TargetType.UmabanWinProbability)
            {
                return NormalizeProbabilityScores(outputs, temperature);
            }

            var scoreSelector = IsLowerScoreBetter(taskType, targetType, scoreDirection)
                ? new Func<double, double>(score => -score)
                : new Func<double, double>(score => score);
            return NormalizeFiniteScores(outputs, scoreSelector, temperature);
        }

        // A non-finite or non-positive temperature falls back to 1.0 so the division below stays
        // meaningful.
        if (!double.IsFinite(temperature) || temperature <= 0)
        {
            temperature = 1.0;
        }

        // exp(ln(raw)/T) equals raw^(1/T): raw 0.25 with T=2 gives 0.5. Non-finite or non-positive
        // Raw values get weight 0.
        var probabilities = outputs.ToDictionary(
            x => x.Uma,
            x => double.IsFinite(x.Raw) && x.Raw > 0
                ? Math.Exp(Math.Log(x.Raw) / temperature)
                : 0.0);

        // Raw 0.2 and 0.6 with T=1 give 0.25 and 0.75 after this division.
        var sum = probabilities.Values.Sum();
        if (sum > 0)
        {
            foreach (var key in probabilities.Keys.ToList())
            {
                probabilities[key] /= sum;
            }
        }
        else
        {
            // When every weight is zero, each entry gets an equal share; outputs is non-empty
            // here, so Count is at least one.
            var equal = 1.0 / probabilities.Count;
            foreach (var key in probabilities.Keys.ToList())
            {
                probabilities[key] = equal;
            }
        }

        return probabilities;
    }

    private static Dictionary<int, double> NormalizeProbabilityScores(
        IReadOnlyList<(int Uma, double Score, double Raw)> outputs,
        double temperature)
    {
        if (!double.IsFinite(temperature) || temperature <= 0)
        {
            temperature = 1.0;
        }

        // Every Uma starts at 0, so entries whose Score is non-finite or non-positive keep
        // probability 0 unless all are invalid.
        var result = outputs.ToDictionary(x => x.Uma, _ => 0.0);
        var valid = outputs.Where(x => double.IsFinite(x.Score) && x.Score > 0).ToList();
        if (valid.Count == 0)
        {
            var equal = 1.0 / result.Count;
            foreach (var key in result.Keys.ToList())
            {
                result[key] = equal;
            }
            return result;
        }

        // Subtracting the largest log keeps Exp from overflowing at small temperatures and gives
        // the top entry weight 1. Scores 0.5 and 0.25 with T=0.5 give 1 and 0.25, which normalise
        // to 0.8 and 0.2.
        var maxLog = valid.Max(x => Math.Log(x.Score));
        foreach (var x in valid)
        {
            result[x.Uma] = Math.Exp((Math.Log(x.Score) - maxLog) / temperature);
        }

        // The sum is at least 1 because the top entry contributes 1, so this division is never by
        // zero.
        var sum = result.Values.Sum();
        foreach (var key in result.Keys.ToList())
        {
            result[key] /= sum;
        }
        return result;
    }

    /// <summary>
    /// Returns false for non-regression tasks and for the win-probability target. Otherwise an
    /// explicit direction decides, and a regression with no direction given counts as
    /// lower-is-better.
    /// </summary>
    public static bool IsLowerScoreBetter(
        TaskType taskType,
        TargetType? targetType,
        ScoreDirection? scoreDirection = null)
    {
        if (taskType != TaskType.Regression)
        {
            return false;
        }

        if (targetType == TargetType.UmabanWinProbability)
        {
            return false;
        }

        if (scoreDirection.HasValue)
        {
            return scoreDirection == ScoreDirection.LowerIsBetter;
        }

        return true;
    }

    public static IOrderedEnumerable<T> OrderByScore<T>(
        IEnumerable<T> items,
        Func<T, double> scoreSelector,
        TaskType taskType,
        TargetType? targetType,
        ScoreDirection? scoreDirection = null)
    {
        // Ordering by the "not finite" flag puts false first, so finite scores come before NaN or
        // infinities; the direction-dependent sort then orders within each group.
        var ordered = items.OrderBy(item => !double.IsFinite(scoreSelector(item)));
        return IsLowerScoreBetter(taskType, targetType, scoreDirection)
            ? ordered.ThenBy(scoreSelector)
            : ordered.ThenByDescending(scoreSelector);
    }

    private static Dictionary<int, double> NormalizeFiniteScores(
        IReadOnlyList<(int Uma, double Score, double Raw)> outputs,
        Func<double, double> scoreSelector,
        double temperature)
    {
        // Entries with non-finite scores keep 0; if none is finite, all entries share equally.
        var result = outputs.ToDictionary(x => x.Uma, _ => 0.0);
        var valid = outputs
            .Where(x => double.IsFinite(x.Score))
            .ToList();
        if (valid.Count == 0)
        {
            var equal = 1.0 / result.Count;
            foreach (var key in result.Keys.ToList())
            {
                result[key] = equal;
            }
            return result;
        }

        // Only finite scores, already mapped through scoreSelector, are passed to the softmax
        // helper; its results overwrite the zero defaults.
        foreach (var (uma, probability) in RankingPredictionProcessor.SoftmaxTransform(
                     valid.Select(x => (x.Uma, scoreSelector(x.Score))), temperature))
        {
            result[uma] = probability;
        }
        return result;
    }
}
