/*
 * Declares the contract for storing trained models and their metadata. ML.NET transformers are
 * saved with their schema, and the auto variant can also take transformation stats. Models can be
 * listed, loaded back, have their metadata updated, be deleted one at a time or in bulk, and be
 * given a free name. ModelsChanged reports completed saves and deletions.
 */
using Microsoft.ML;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training;

/// <summary>
/// 学習済みモデルの保存・一覧・読込・削除
/// </summary>
public interface IModelStorageService
{
    /// <summary>モデル保存・削除完了後の通知</summary>
    event EventHandler? ModelsChanged;

    /// <summary>直前の一覧取得で読込に失敗したモデル名</summary>
    IReadOnlyList<string> LastFailedModelNames { get; }

    string GetModelsDirectory();

    Task<Result> SaveModelAsync(MLContext mlContext, ITransformer model, DataViewSchema schema, SavedModelInfo info);

    Task<Result> SaveModelAutoAsync(
        MLContext mlContext, ITransformer model, DataViewSchema schema, SavedModelInfo info,
        TransformationStats? transformationStats = null);

    /// <summary>
    /// Both loaders return the transformer paired with its saved metadata, and IsTorchSharpModel
    /// can be checked first to choose between them.
    /// </summary>
    Task<Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>> LoadModelAsync(MLContext mlContext, string modelName);

    Task<Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>> LoadTorchSharpModelAsync(string modelName);

    bool IsTorchSharpModel(string modelName);

    IReadOnlyList<SavedModelInfo> GetAllSavedModels();

    Task<Result> UpdateModelMetadataAsync(SavedModelInfo info);

    Task<Result> DeleteModelAsync(string modelName);

    Task<IReadOnlyList<DeletionItemResult>> DeleteModelsAsync(IReadOnlyCollection<string> modelNames);

    bool IsModelNameAvailable(string modelName);

    string GenerateModelName(string baseName);
}
