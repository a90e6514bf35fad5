/*
 * Holds one model's evaluation results as nullable metric fields grouped by task kind, and derives
 * a single headline value and its label from TaskType. GetPrimaryMetric and GetPrimaryMetricName
 * branch on TaskType the same way, so each value stays paired with its name. The two read-only
 * properties forward to them for display.
 */
namespace GalreMex.Services.Training.Models;

/// <summary>
/// タスク種別に応じた評価指標を保持するクラス
/// </summary>
public class EvaluationMetrics
{
    /// <summary>
    /// タスク種別
    /// </summary>
    public TaskType TaskType { get; set; }

    // 分類指標（二値分類・多クラス分類）
    public double? Accuracy { get; set; }
    public double? Auc { get; set; }
    public double? F1Score { get; set; }
    public double? Precision { get; set; }
    public double? Recall { get; set; }
    public long? TruePositives { get; set; }
    public long? TrueNegatives { get; set; }
    public long? FalsePositives { get; set; }
    public long? FalseNegatives { get; set; }

    // 回帰指標
    public double? MeanAbsoluteError { get; set; }
    public double? MeanSquaredError { get; set; }
    public double? RootMeanSquaredError { get; set; }
    public double? RSquared { get; set; }

    // ランキング指標
    public double? Ndcg1 { get; set; }
    public double? Ndcg3 { get; set; }
    public double? Ndcg10 { get; set; }
    public double? Dcg { get; set; }

    /// <summary>
    /// タスク種別に応じた主要指標を取得
    /// </summary>
    /// <remarks>
    ///  - 二値分類: AUC（未算出時はAccuracy）
    ///  - 回帰: R²
    ///  - 多クラス分類: Accuracy
    ///  - ランキング: NDCG@1
    /// </remarks>
    public double GetPrimaryMetric()
    {
        // A missing metric yields 0.0 rather than null, so an uncomputed score looks the same as a
        // real score of zero. For example, a binary model with Auc null and Accuracy 0.81 returns
        // 0.81.
        return TaskType switch
        {
            TaskType.BinaryClassification => Auc ?? Accuracy ?? 0.0,
            TaskType.Regression => RSquared ?? 0.0,
            TaskType.MulticlassClassification => Accuracy ?? 0.0,
            TaskType.Ranking => Ndcg1 ?? 0.0,
            _ => 0.0
        };
    }

    /// <summary>
    /// 主要指標の名前を取得
    /// </summary>
    /// <remarks>
    /// GetPrimaryMetric と整合させ、二値分類ではAUCあり時はAUC、なし時はAccuracyを返す
    /// </remarks>
    public string GetPrimaryMetricName()
    {
        // For binary classification, the name follows Auc.HasValue just as the value chain does.
        // When Auc and Accuracy are both null, the name is "Accuracy" while the value is 0.0.
        return TaskType switch
        {
            TaskType.BinaryClassification => Auc.HasValue ? "AUC" : "Accuracy",
            TaskType.Regression => "R²",
            TaskType.MulticlassClassification => "Accuracy",
            TaskType.Ranking => "NDCG@1",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// 表示用の指標値（プロパティとして公開）
    /// </summary>
    public double PrimaryMetricValue => GetPrimaryMetric();

    /// <summary>
    /// 表示用の指標名（プロパティとして公開）
    /// </summary>
    public string PrimaryMetricName => GetPrimaryMetricName();
}
