using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータ探索の設定
/// </summary>
public class HyperparameterSearchConfig
{
    /// <summary>
    /// 探索空間（パラメータ名 → 候補値のリスト）
    /// </summary>
    public Dictionary<string, object[]> SearchSpace { get; set; } = new();

    /// <summary>
    /// 最大試行回数
    /// </summary>
    public int MaxTrials { get; set; } = 20;

    /// <summary>
    /// チューニングを実行するかどうか
    /// </summary>
    public bool EnableTuning { get; set; } = true;

    /// <summary>
    /// 探索停止条件
    /// </summary>
    public StoppingCondition StoppingCondition { get; set; } = new();

    /// <summary>
    /// トレーナーが 1 つの学習ジョブ内で使う CPU スレッド数
    /// </summary>
    public int? TrainerThreadCount { get; set; }

    /// <summary>
    /// チューニング再開契約（同一性検証用メタデータ）
    /// </summary>
    public TuningResumeContract? ResumeContract { get; set; }

    /// <summary>
    /// 予測対象タイプ
    /// </summary>
    public TargetType? TargetType { get; set; }

    /// <summary>
    /// スコア方向
    /// </summary>
    public ScoreDirection? ScoreDirection { get; set; }

    /// <summary>
    /// 探索モード
    /// </summary>
    public SearchMode Mode { get; set; }

    /// <summary>
    /// 最適化対象指標
    /// </summary>
    public TuningMetricType MetricType { get; set; }

    /// <summary>
    /// 回収率評価に使う戦略id
    /// </summary>
    public string? ReturnRateStrategyId { get; set; }

    /// <summary>回収率検証で用いる1頭あたりの固定単位馬券額</summary>
    public decimal ReturnRateUnitBet { get; set; } = 100m;

    /// <summary>
    /// 不均衡クラス処理を使用するかどうか
    /// </summary>
    public bool UseUnbalancedClassHandling { get; set; }

    /// <summary>
    /// 正例比率
    /// </summary>
    public double? PositiveClassRatio { get; set; }
}
