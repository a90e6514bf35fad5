using GalreMex.Infrastructure;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training;

/// <summary>
/// .oaidata からの学習ジョブ（データ準備 → チューニング・学習 → 評価 → ラン記録）
/// </summary>
public interface ITrainingService
{
    /// <summary>データセットから学習する</summary>
    Task<Result<TrainingResult>> TrainFromOaiDataAsync(
        TrainingConfig config,
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        Dictionary<string, TransformationConfig>? transformations,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>中断したチューニングセッションを再開して学習する</summary>
    Task<Result<TrainingResult>> ResumeTrainingAsync(
        TrainingConfig config,
        string oaiDataPath,
        TuningSession session,
        DatasetSplitOptions splitOptions,
        Dictionary<string, TransformationConfig>? transformations,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>実行中の特徴量重要度の計算を打ち切る（モデルと指標はそのまま）</summary>
    void SkipFeatureImportance();
}
