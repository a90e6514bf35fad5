using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// トレーニング完了結果
/// </summary>
public class TrainingResult
{
    /// <summary>
    /// 使用したトレーナーの識別名
    /// </summary>
    public string TrainerId { get; set; } = string.Empty;

    /// <summary>
    /// 学習が成功したかどうか
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// エラーメッセージ（失敗時）
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 学習済みモデル
    /// </summary>
    public ITransformer? Model { get; set; }

    /// <summary>
    /// データスキーマ
    /// </summary>
    public DataViewSchema? Schema { get; set; }

    /// <summary>
    /// 最終的に採用されたハイパーパラメータ
    /// </summary>
    public Dictionary<string, object> FinalParameters { get; set; } = [];

    /// <summary>
    /// 使用時の予測対象タイプ
    /// </summary>
    public TargetType? TargetType { get; set; }

    /// <summary>
    /// モデル設定から取得したスコア方向（Tierスコアリングで必須）
    /// </summary>
    public ScoreDirection? ScoreDirection { get; set; }

    /// <summary>
    /// タスク種別
    /// </summary>
    public TaskType TaskType { get; set; }

    /// <summary>
    /// ハイパーパラメータチューニング結果
    /// </summary>
    public TuningResult? TuningResult { get; set; }

    /// <summary>
    /// 学習データセットでの評価指標
    /// </summary>
    public EvaluationMetrics? TrainMetrics { get; set; }

    /// <summary>
    /// 検証データセットでの評価指標
    /// </summary>
    public EvaluationMetrics? ValidationMetrics { get; set; }

    /// <summary>
    /// テストデータセットでの評価指標
    /// </summary>
    public EvaluationMetrics? TestMetrics { get; set; }

    /// <summary>
    /// モデルが使用した特徴量カラム名（順序保持）
    /// </summary>
    public List<string> FeatureColumns { get; set; } = [];

    /// <summary>
    /// 目的変数の列名
    /// </summary>
    public string LabelColumnName { get; set; } = string.Empty;

    /// <summary>
    /// モデル設定の名前
    /// </summary>
    public string ModelConfigName { get; set; } = string.Empty;

    /// <summary>
    /// 特徴量重要度
    /// </summary>
    public Dictionary<string, float>? FeatureImportance { get; set; }

    /// <summary>
    /// 学習時間
    /// </summary>
    public TimeSpan TrainingTime { get; set; }

    /// <summary>
    /// 学習完了日時
    /// </summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>
    /// データ変換統計
    /// </summary>
    public TransformationStats? TransformationStats { get; set; }

    /// <summary>
    /// 学習時のフィルタ条件
    /// </summary>
    public FilterConfig? TrainingFilter { get; set; }

    /// <summary>学習時に使用した特徴量カタログhash。</summary>
    public string? CatalogVersion { get; set; }

    /// <summary>データセットhash</summary>
    public string? DatasetHash { get; set; }

    /// <summary>使用した乱数シード（再現性の記録用）</summary>
    public int? Seed { get; set; }

    /// <summary>
    /// 学習データの最終日
    /// </summary>
    public int? TrainingDataEndDate { get; set; }

    /// <summary>学習時の派生特徴量定義。</summary>
    public FeatureSpecSet? DerivedFeatures { get; set; }

    /// <summary>学習時の取込列定義。</summary>
    public ImportedFeatureSet? ImportedFeatures { get; set; }

    /// <summary>
    /// 失敗した学習結果を生成
    /// </summary>
    public static TrainingResult Failure(string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage,
        CompletedAt = DateTime.Now
    };

    /// <summary>
    /// 成功した学習結果を生成
    /// </summary>
    public static TrainingResult Success(
        ITransformer model,
        DataViewSchema schema)
    {
        // CompletedAt uses local time, the same as Failure. Metrics, features and metadata stay at
        // their defaults until the caller fills them in after creation.
        return new TrainingResult
        {
            IsSuccess = true,
            Model = model,
            Schema = schema,
            CompletedAt = DateTime.Now
        };
    }
}
