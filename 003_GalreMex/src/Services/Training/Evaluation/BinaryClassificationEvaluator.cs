using Microsoft.ML;
using Microsoft.ML.Data;

namespace GalreMex.Services.Training.Evaluation;

/// <summary>
/// 二値分類トレーナーの予測結果を評価する。
/// </summary>
/// <remarks>
/// Probability 列が利用可能な場合はそれを使って評価する <c>Evaluate</c> を呼ぶ。
/// Probability 列が無い場合は <c>EvaluateNonCalibrated</c> にフォールバックする。
/// </remarks>
public static class BinaryClassificationEvaluator
{
    /// <summary>
    /// キャリブレーション済み確率を保持する標準列名。
    /// </summary>
    public const string ProbabilityColumnName = "Probability";

    /// <summary>
    /// 二値分類メトリクスを算出する。
    /// </summary>
    /// <param name="mlContext">ML コンテキスト</param>
    /// <param name="predictions">評価対象の予測データ（Label・Score・Probability を含む）</param>
    /// <param name="labelColumnName">ラベル列名</param>
    /// <returns>二値分類メトリクス</returns>
    public static BinaryClassificationMetrics Evaluate(
        MLContext mlContext,
        IDataView predictions,
        string labelColumnName)
    {
        // With a Probability column the calibrated evaluator is used, which gives
        // probability-based metrics such as log loss; otherwise only score-based metrics are
        // available.
        if (HasProbabilityColumn(predictions))
        {
            return mlContext.BinaryClassification.Evaluate(
                predictions,
                labelColumnName,
                "Score",
                ProbabilityColumnName,
                "PredictedLabel");
        }

        return mlContext.BinaryClassification.EvaluateNonCalibrated(
            predictions,
            labelColumnName,
            "Score",
            "PredictedLabel");
    }

    /// <summary>
    /// Probability 列を持つかどうか。
    /// </summary>
    public static bool HasProbabilityColumn(IDataView predictions) =>
        predictions.Schema.GetColumnOrNull(ProbabilityColumnName) is not null;
}
