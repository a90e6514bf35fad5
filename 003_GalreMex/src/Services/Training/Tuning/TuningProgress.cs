namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// ハイパーパラメータチューニングの進捗
/// </summary>
public class TuningProgress
{
    /// <summary>
    /// 現在の試行番号（開始時は開始前までの完了数、完了時は完了数）
    /// </summary>
    public int CurrentTrial { get; set; }

    /// <summary>
    /// 総試行数（パラメータの組み合わせ数）
    /// </summary>
    public int TotalTrials { get; set; }

    /// <summary>
    /// 現在の試行のパラメータ
    /// </summary>
    public Dictionary<string, object>? CurrentParameters { get; set; }

    /// <summary>
    /// 現在の試行の学習データスコア
    /// </summary>
    public double? CurrentTrialTrainScore { get; set; }

    /// <summary>
    /// 現在の試行の検証データスコア
    /// </summary>
    public double? CurrentTrialScore { get; set; }

    /// <summary>
    /// 現時点でのベストスコア（まだ無ければ null）
    /// </summary>
    public double? CurrentBestScore { get; set; }

    /// <summary>
    /// 現時点でのベストパラメータ（まだ無ければ null）
    /// </summary>
    public Dictionary<string, object>? BestParameters { get; set; }

    /// <summary>
    /// スコアの指標名（AUC、R² 等）
    /// </summary>
    public string? MetricName { get; set; }

    /// <summary>
    /// 進捗メッセージ
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 進捗率（0.0 ～ 1.0）。総試行数が 0 以下なら 0。
    /// </summary>
    public double ProgressRatio =>
        TotalTrials > 0 ? Math.Clamp((double)CurrentTrial / TotalTrials, 0.0, 1.0) : 0.0;
}
