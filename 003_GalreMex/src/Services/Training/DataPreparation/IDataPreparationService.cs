/*
 * Declares three async steps over a .oaidata dataset. The first fully prepares training data for a
 * given trainer, the second produces split and transformed data for preview without a trainer, and
 * the third finds the positive class ratio for a target type. Each returns a Result, and the two
 * preparation methods share the split, target, optional per-column transformation and progress
 * parameters.
 */
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// .oaidataから学習データ（分割・ラベル付け・変換済み）を準備する
/// </summary>
public interface IDataPreparationService
{
    Task<Result<PreparedTrainingData>> PrepareDataAsync(
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        ITrainerDefinition trainerDefinition,
        TargetType targetType,
        Dictionary<string, TransformationConfig>? transformations = null,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<Result<TransformedDataResult>> PrepareDataForPreviewAsync(
        string filePath,
        DatasetSplitOptions splitOptions,
        TargetType targetType,
        Dictionary<string, TransformationConfig>? transformations = null,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<Result<double?>> CalculatePositiveClassRatioAsync(
        string oaiDataPath,
        TargetType targetType,
        CancellationToken cancellationToken = default);
}
