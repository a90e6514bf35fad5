namespace GalreMex.Services.Training.Models;

/// <summary>
/// トレーニングの進捗状況
/// </summary>
public class TrainingProgress
{
    /// <summary>
    /// 現在のフェーズ
    /// </summary>
    public TrainingPhase Phase { get; set; }

    /// <summary>
    /// 現在のフェーズの進捗率（0.0 ～ 1.0）
    /// </summary>
    public double PhaseProgress { get; set; }

    /// <summary>
    /// 全体の進捗率（0.0 ～ 1.0）
    /// </summary>
    public double OverallProgress { get; set; }

    /// <summary>
    /// 現在の試行回数（チューニング時）
    /// </summary>
    public int? CurrentTrial { get; set; }

    /// <summary>
    /// 総試行回数（チューニング時）
    /// </summary>
    public int? TotalTrials { get; set; }

    /// <summary>
    /// 現時点でのベストスコア
    /// </summary>
    public double? CurrentBestScore { get; set; }

    /// <summary>
    /// 現在の試行の学習データスコア
    /// </summary>
    public double? CurrentTrialTrainScore { get; set; }

    /// <summary>
    /// 現在の試行の検証データスコア
    /// </summary>
    public double? CurrentTrialScore { get; set; }

    /// <summary>
    /// スコアの指標名（AUC、RMSE等）
    /// </summary>
    public string? MetricName { get; set; }

    /// <summary>
    /// 進捗メッセージ
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 特徴量重要度計算中かどうか
    /// </summary>
    public bool IsCalculatingFeatureImportance { get; set; }
}
