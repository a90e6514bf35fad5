using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータチューニングセッション
/// </summary>
public class TuningSession
{
    /// <summary>
    /// セッション固有ID
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// セッションが再開可能である場合に厳密再開の正当性を拘束する契約
    /// </summary>
    public TuningResumeContract? ResumeContract { get; set; }
    /// <summary>
    /// 作成日時
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 更新日時
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// OAIデータファイルパス
    /// </summary>
    public string OaiDataPath { get; set; } = string.Empty;

    /// <summary>
    /// タスクタイプ
    /// </summary>
    public TaskType TaskType { get; set; }

    /// <summary>
    /// トレーナーID
    /// </summary>
    public string TrainerId { get; set; } = string.Empty;

    /// <summary>
    /// トレーナー表示名
    /// </summary>
    public string TrainerDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// 目的変数の型（新方式モデルではTrainerType派生値ではなくこちらを優先する）
    /// </summary>
    public TargetType? TargetType { get; set; }

    /// <summary>
    /// 既存セッションなどでTargetType未設定の場合のみ使用する互換推定値
    /// </summary>
    public TargetType? EffectiveTargetType => TargetType ?? GetUnambiguousLegacyTargetType(TaskType);

    /// <summary>
    /// Only task types that map to a single target are inferred. Any other type gives null, so
    /// sessions without a stored TargetType stay unresolved rather than guessed.
    /// </summary>
    private static TargetType? GetUnambiguousLegacyTargetType(TaskType taskType) => taskType switch
    {
        TaskType.MulticlassClassification => ModelConfig.Models.TargetType.WinningUmaban,
        TaskType.Ranking => ModelConfig.Models.TargetType.RankingScore,
        _ => null
    };

    /// <summary>
    /// メトリクス名
    /// </summary>
    public string MetricName { get; set; } = string.Empty;

    /// <summary>
    /// 向上方向
    /// </summary>
    public TargetDirection TargetDirection { get; set; }

    /// <summary>
    /// This is nullable and set separately from TargetDirection, so sessions stored without it load
    /// as null.
    /// </summary>
    public ScoreDirection? ScoreDirection { get; set; }

    /// <summary>
    /// 全パラメータ組み合わせ
    /// </summary>
    public List<Dictionary<string, object>> AllParameterCombinations { get; set; } = [];

    /// <summary>
    /// 完了済み試行インデックス
    /// </summary>
    public List<int> CompletedTrialIndices { get; set; } = [];

    /// <summary>
    /// 完了済み試行結果
    /// </summary>
    public List<TrialResult> TrialResults { get; set; } = [];

    /// <summary>
    /// セッション状態
    /// </summary>
    public TuningSessionState State { get; set; } = TuningSessionState.Created;

    /// <summary>
    /// 現在のベストスコア
    /// </summary>
    public double BestScore { get; set; } = double.MinValue;

    /// <summary>
    /// ベスト試行のパラメータ
    /// </summary>
    public Dictionary<string, object> BestParameters { get; set; } = [];

    /// <summary>
    /// ベスト試行が改善されてからの経過試行数
    /// </summary>
    public int TrialsWithoutImprovement { get; set; }

    /// <summary>
    /// 合計試行数
    /// </summary>
    public int TotalCombinations => AllParameterCombinations.Count;

    /// <summary>
    /// 完了済み試行数
    /// </summary>
    public int CompletedTrials => TrialResults.Count;

    /// <summary>
    /// 残り試行数
    /// </summary>
    public int RemainingTrials => TotalCombinations - CompletedTrials;

    /// <summary>
    /// 進捗率（0〜100）
    /// </summary>
    public double ProgressPercentage => TotalCombinations > 0
        ? (double)CompletedTrials / TotalCombinations * 100
        : 0;

    /// <summary>
    /// 累計所要時間
    /// </summary>
    public TimeSpan TotalElapsedTime { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// 停止条件設定
    /// </summary>
    public StoppingCondition StoppingCondition { get; set; } = new();

    /// <summary>
    /// 終了理由
    /// </summary>
    public string? StopReason { get; set; }

    /// <summary>
    /// 回収率計算に使用する単勝馬券の単価
    /// </summary>
    public decimal ReturnRateUnitBet { get; set; } = 100m;

    /// <summary>
    /// Enable class imbalance handling (cost-sensitive learning)
    /// </summary>
    public bool UseUnbalancedClassHandling { get; set; }

    /// <summary>
    /// Positive class ratio (auto-calculated from training data)
    /// </summary>
    public double? PositiveClassRatio { get; set; }

    /// <summary>
    /// 変数変換設定（学習条件と同じ）
    /// </summary>
    public Dictionary<string, TransformationConfig>? Transformations { get; set; }

    /// <summary>
    /// 最大並列度（trial 間並列）
    /// </summary>
    public int? MaxDegreeOfParallelism { get; set; }

    /// <summary>
    /// ネイティブ tree trainer 内部スレッド数（1 なら逐次探索）
    /// </summary>
    public int? TrainerThreadCount { get; set; }

    /// <summary>
    /// Metric type for tuning optimization target
    /// </summary>
    public TuningMetricType MetricType { get; set; } = TuningMetricType.AUC;

    /// <summary>
    /// Return rate strategy ID (used when MetricType is ReturnRateBased)
    /// </summary>
    public string? ReturnRateStrategyId { get; set; }

    /// <summary>
    /// 再開可能かどうか
    /// </summary>
    public bool CanResume => State == TuningSessionState.Cancelled && RemainingTrials > 0;

    /// <summary>
    /// 表示用サマリー
    /// </summary>
    public string DisplaySummary => $"{CreatedAt:yyyy/MM/dd HH:mm} - {TrainerDisplayName} - {CompletedTrials}/{TotalCombinations}試行完了";
}
