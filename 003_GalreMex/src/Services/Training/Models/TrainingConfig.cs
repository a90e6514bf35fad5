using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// モデルトレーナーの学習に渡す設定
/// </summary>
public class TrainingConfig
{
    /// <summary>既定の乱数シード。</summary>
    public const int DefaultSeed = 42;

    /// <summary>
    /// 使用するトレーナーの識別名
    /// </summary>
    public string TrainerId { get; set; } = string.Empty;

    /// <summary>
    /// 学習開始時のセットアップ設定
    /// </summary>
    public TrainingSetupSettings? SetupSettings { get; set; }

    /// <summary>
    /// 予測対象のタイプ
    /// </summary>
    public TargetType TargetType { get; set; } = TargetType.Top3Binary;

    /// <summary>
    /// モデル設定から取得したスコア方向（Tierスコアリングで必須）
    /// モデル設定がCustomの場合はnullになりうる
    /// </summary>
    public ScoreDirection? ScoreDirection { get; set; }

    /// <summary>タスク種別</summary>
    public TaskType TaskType { get; set; }

    /// <summary>
    /// ハイパーパラメータチューニング設定
    /// </summary>
    public HyperparameterSearchConfig? TuningConfig { get; set; } = new();

    /// <summary>
    /// 最大並列度
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    /// 乱数シード（データ分割・学習の再現性用）
    /// </summary>
    public int? Seed { get; set; }

    /// <summary>
    /// 不均衡クラス処理を使用するかどうか
    /// </summary>
    public bool UseUnbalancedClassHandling { get; set; }

    /// <summary>
    /// 正例比率
    /// </summary>
    public double? PositiveClassRatio { get; set; }

    /// <summary>
    /// 目的変数の列名
    /// </summary>
    public string LabelColumnName { get; set; } = "Label";

    /// <summary>
    /// 使用する特徴量列名のリスト
    /// </summary>
    public List<string> FeatureColumns { get; set; } = [];

    /// <summary>
    /// 特徴量重要度の計算をスキップするかどうか
    /// </summary>
    public bool SkipFeatureImportance { get; set; } = true;

    /// <summary>
    /// モデル設定の名前（モデルのメタデータに保存）
    /// </summary>
    public string ModelConfigName { get; set; } = string.Empty;
}
