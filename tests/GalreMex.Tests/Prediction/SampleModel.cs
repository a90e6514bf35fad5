/*
 * Produces a trained, saved model for the prediction tests through the container's own services.
 * It syncs race and diff data into the race database and generates a horse-level data set from
 * four columns. It then trains a binary LightGBM classifier on top-three finish and saves the
 * result with its metadata. Each step reads what the previous one wrote, so the order cannot
 * change. The single saved model is returned, so the folder must start with none.
 */
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Tests.Shell;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Services.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ML;

namespace GalreMex.Tests.Prediction;

/// <summary>
/// Syncs the sample races into the start's container and trains a LightGBM model on a data set of them,
/// saved with what the training page saves: data set → training → saved model, through the program's services.
/// </summary>
internal static class SampleModel
{
    public static async Task<SavedModelInfo> SyncAndTrainAsync(IServiceProvider services, ProgramFolder folder)
    {
        // Complete is reached only after both specs have synced successfully. The block closes the
        // session before the data set is generated from the database.
        await using (var session = services.GetRequiredService<JvLinkCoreClient>().BeginSyncSession())
        {
            foreach (var spec in new[] { JvDataSpec.Race, JvDataSpec.Diff })
                Assert.True((await session.SyncAsync(spec, new SyncOptions("00000000000000", 4))).Success);
            session.Complete();
        }

        var config = new ModelConfig
        {
            Name = "sample", DataGranularity = DataGranularity.Horse,
            Columns = new ColumnConfig { AnalysisData = ["Umaban", "Futan", "BaTaijyu", "SexCd"] },
        };
        var data = await services.GetRequiredService<IDatasetGenerationService>()
            .GenerateOaiDataAsync(config, folder.PathOf("sample.oaidata"));
        Assert.True(data.Success, data.ErrorMessage);
        // A parallelism of 1 with tuning switched off keeps training to one fixed run with no
        // hyperparameter search.
        var trained = await services.GetRequiredService<ITrainingService>().TrainFromOaiDataAsync(new TrainingConfig
        {
            TrainerId = "lightgbm-binary", TaskType = TaskType.BinaryClassification, TargetType = TargetType.Top3Binary,
            ModelConfigName = "sample", MaxDegreeOfParallelism = 1,
            TuningConfig = new HyperparameterSearchConfig { EnableTuning = false },
        }, data.FilePath, new DatasetSplitOptions(), null);
        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var r = trained.Value;
        var storage = services.GetRequiredService<IModelStorageService>();
        // The saved metadata is copied field by field from the training result, including
        // features, label, score direction and transformation statistics.
        Assert.True((await storage.SaveModelAutoAsync(new MLContext(), r.Model!, r.Schema!, new SavedModelInfo
        {
            Name = "sample", TrainerId = r.TrainerId, TaskType = r.TaskType, TargetType = r.TargetType,
            ScoreDirection = r.ScoreDirection, FeatureColumns = r.FeatureColumns, LabelColumn = r.LabelColumnName,
            Parameters = r.FinalParameters, CatalogVersion = r.CatalogVersion, TrainingFilter = r.TrainingFilter,
        }, r.TransformationStats)).IsSuccess);
        // Assert.Single fails if the storage already held another model, so each caller needs a
        // fresh ProgramFolder.
        return Assert.Single(storage.GetAllSavedModels());
    }
}
