using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// ITrainerExecutor 経由で渡す「学習以外の付帯情報」。
/// - UI 進捗 (IProgress)
/// - 列除外情報 (TransformationStats)
/// - CancellationToken
/// - シード値 (Trial 間の独立性確保)
/// - 早期終了設定 (バリデーションデータ + 設定)
/// </summary>
public sealed record EstimatorConfiguration
{
    public IProgress<TrainingProgress>? UiProgress { get; init; }
    public TransformationStats? TransformationStats { get; init; }
    /// <summary>
    /// A null token here means none was supplied; consumers have to treat it as
    /// CancellationToken.None themselves.
    /// </summary>
    public CancellationToken? CancellationToken { get; init; }
    /// <summary>
    /// A distinct seed for each trial keeps trials independent of one another; null leaves seeding
    /// to the trainer.
    /// </summary>
    public int? Seed { get; init; }
    public IDataView? ValidationData { get; init; }
    public EarlyStoppingConfig? EarlyStopping { get; init; }
    public int? TrialIndex { get; init; }
}
