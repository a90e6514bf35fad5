/*
 * Scores and ranks the predictions for one race. NormalizeProbabilities passes only the scores
 * whose horse number appears among the predictions to ModelProbabilityNormalizer, then writes the
 * results back by horse number. SortAndAssignRanks orders the predictions by probability for
 * classification and by score otherwise, then numbers them from 1.
 */
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Prediction;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Backtest;

/// <summary>
/// バックテスト予測の確率正規化と予測順位付け（週次予測と同じ規則）。
/// </summary>
internal static class BacktestPredictionScoring
{
    /// <summary>
    /// レース内の全出走馬のスコアから正規化確率を求め、<see cref="BacktestPrediction.Probability"/> に入れる。
    /// </summary>
    public static void NormalizeProbabilities(
        List<BacktestPrediction> predictions,
        TaskType taskType,
        IReadOnlyList<HorseScore> scores,
        TargetType? targetType,
        ScoreDirection? scoreDirection)
    {
        // Scores for horses without a prediction are excluded before normalising, so they do not
        // take a share of the probability.
        var normalized = ModelProbabilityNormalizer.Normalize(
            scores.Where(s => predictions.Any(p => p.Umaban == s.Umaban))
                .Select(s => (s.Umaban, (double)s.Score, (double)s.Probability)),
            taskType,
            targetType: targetType,
            scoreDirection: scoreDirection);
        foreach (var prediction in predictions)
        {
            // A prediction with no normalised entry keeps its previous Probability.
            if (normalized.TryGetValue(prediction.Umaban, out var probability))
            {
                prediction.Probability = probability;
            }
        }
    }

    /// <summary>
    /// 分類モデルは確率の高い順、それ以外はスコア順（向きはターゲットとスコア方向による）に並べ、1 から順位を振る。
    /// </summary>
    public static List<BacktestPrediction> SortAndAssignRanks(
        List<BacktestPrediction> predictions,
        TaskType taskType,
        TargetType? targetType,
        ScoreDirection? scoreDirection)
    {
        // Classification ranking reads Probability, so it reflects whatever NormalizeProbabilities
        // last wrote. OrderByDescending is stable, so ties keep their input order.
        var sorted = taskType is TaskType.BinaryClassification or TaskType.MulticlassClassification
            ? predictions.OrderByDescending(p => p.Probability).ToList()
            : ModelProbabilityNormalizer.OrderByScore(predictions, p => p.Score, taskType, targetType, scoreDirection).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            // Ranks are written onto the existing prediction objects. The returned list is new,
            // but its elements are the caller's objects.
            sorted[i].PredictedRank = i + 1;
        }
        return sorted;
    }
}
