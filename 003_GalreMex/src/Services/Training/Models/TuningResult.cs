namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータチューニングの実行結果
/// </summary>
public class TuningResult
{
    /// <summary>
    /// 各試行の結果
    /// </summary>
    public List<TrialResult> AllTrials { get; set; } = [];

    /// <summary>
    /// 最良の検証スコア
    /// </summary>
    public double BestValidationScore { get; set; }

    /// <summary>
    /// 最良の試行番号
    /// </summary>
    public int BestTrialNumber { get; set; }

    /// <summary>
    /// 採用されたハイパーパラメータ
    /// </summary>
    public Dictionary<string, object> BestParameters { get; set; } = [];

    /// <summary>
    /// チューニングにかかった合計時間
    /// </summary>
    public TimeSpan TotalElapsedTime { get; set; }

    /// <summary>
    /// 早期打ち切りにより停止したかどうか
    /// </summary>
    public bool StoppedEarly { get; set; }

    /// <summary>
    /// 早期打ち切りの理由
    /// </summary>
    public string? StopReason { get; set; }

    /// <summary>
    /// 使用した最適化指標の名前
    /// </summary>
    public string MetricName { get; set; } = string.Empty;

    /// <summary>
    /// 完了した試行回数
    /// </summary>
    public int CompletedTrials => AllTrials.Count;

    /// <summary>
    /// 探索対象の総組合せ数
    /// </summary>
    public int TotalCombinations { get; set; }
}
