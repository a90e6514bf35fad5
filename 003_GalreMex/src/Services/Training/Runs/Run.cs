/*
 * Defines the record of one training run and its status. A new Run starts as Running with a fresh
 * id and the local creation time. RunStore saves it as JSON and can turn old Running entries into
 * Failed.
 */
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Runs;

/// <summary>学習ランの状態</summary>
public enum RunStatus
{
    Running,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// 学習ラン1回分の記録（実験管理・学習履歴に表示する）
/// </summary>
public class Run
{
    /// <summary>
    /// 32 hex digits with no hyphens; RunStore uses it as the file name.
    /// </summary>
    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    public RunStatus Status { get; set; } = RunStatus.Running;
    /// <summary>
    /// Local time. RunStore sorts by it and compares it with the interrupted-run cutoff.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    public string TrainerId { get; set; } = string.Empty;
    public TargetType TargetType { get; set; }
    public string ModelConfigName { get; set; } = string.Empty;
    public string OaiDataPath { get; set; } = string.Empty;
    public TrainingSetupSettings? SetupSettings { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = [];
    public EvaluationMetrics? ValidationMetrics { get; set; }
    public EvaluationMetrics? TestMetrics { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>一覧・確認用の短い説明</summary>
    public string DisplaySummary => $"{CreatedAt:yyyy/MM/dd HH:mm} {TrainerId} ({ModelConfigName})";
}
