/*
 * Trains models end to end with the real services of the program's start container, on a data set
 * built from the JV-Link sample data. xUnit makes a new instance for each test, so InitializeAsync
 * runs before every test. It syncs race data through a sync session, generates an .oaidata file
 * from a horse-level model config, and caches the run store and the training service. The LightGBM
 * test follows one model through training, the run store, saving, listing, loading and scoring a
 * race. The other two tests check that TorchSharp honours a fixed epoch count and that grid search
 * reports its better trial.
 */
using System.Runtime.InteropServices;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.Inference;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Runs;
using GalreMex.Tests.Shell;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Services.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ML;

namespace GalreMex.Tests.Training;

/// <summary>
/// 学習ジョブ（学習・評価・保存・一覧・読込・推論、TorchSharp、グリッドサーチ）を、
/// プログラムの起動と同じコンテナ（AppServices.Build）の実サービスで、サンプルデータから生成したデータセット（.oaidata）に対して通す。
/// </summary>
public sealed class TrainingJobTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so the run, model and session stores start
    /// empty; that is why one run and one saved model can be asserted with Single.
    /// </summary>
    private readonly ProgramFolder _folder = new();
    private ServiceProvider _services = null!;
    private string _dataPath = null!;
    private IRunStore _runStore = null!;
    private ITrainingService _training = null!;

    public async Task InitializeAsync()
    {
        // The stores registered by BuildServicesWithTrainingStoresHere point into the temporary
        // folder, so training output stays out of the user's documents.
        _services = _folder.BuildServicesWithTrainingStoresHere().BuildServiceProvider();
        await using (var session = _services.GetRequiredService<JvLinkCoreClient>().BeginSyncSession())
        {
            // If the sync of race data fails, InitializeAsync fails here, before any data set is
            // generated.
            Assert.True((await session.SyncAsync(JvDataSpec.Race, new SyncOptions("00000000000000", 4))).Success);
            session.Complete();
        }
        // Five analysis columns are used and three of them are standardised; Umaban and SexCd pass
        // through untransformed. Ninki is included because the first test expects it among the
        // feature importances and orders a race by it.
        var config = new ModelConfig
        {
            Name = "sample", DataGranularity = DataGranularity.Horse,
            Columns = new ColumnConfig { AnalysisData = ["Umaban", "Futan", "BaTaijyu", "SexCd", "Ninki"] },
            Transformations = new[] { "Futan", "BaTaijyu", "Ninki" }.ToDictionary(
                c => c, _ => new TransformationConfig { Type = TransformationType.Standardization }),
        };
        // The path returned in the result is kept, not the requested one, so later reads follow
        // wherever the service wrote the file.
        var data = await _services.GetRequiredService<IDatasetGenerationService>().GenerateOaiDataAsync(config, _folder.PathOf("sample.oaidata"));
        Assert.True(data.Success, data.ErrorMessage);
        _dataPath = data.FilePath;
        _runStore = _services.GetRequiredService<IRunStore>();
        _training = _services.GetRequiredService<ITrainingService>();
    }

    /// <summary>
    /// The provider is disposed before the folder, so its services release their files first;
    /// ProgramFolder.Dispose then clears the SQLite pools and ignores an IOException on delete.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        _folder.Dispose();
    }

    [Fact]
    public async Task LightGbmBinaryModelTrainsEvaluatesIsStoredListedLoadedAndScoresARace()
    {
        // SkipFeatureImportance is turned off so that result.FeatureImportance is filled for the
        // Ninki check below.
        var config = Config("lightgbm-binary", tuning: false);
        config.SkipFeatureImportance = false;
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var result = trained.Value;
        // AUC must exceed 0.7 on the test split; the message carries the actual value when it does
        // not.
        Assert.True(result.TestMetrics!.Auc > 0.7, $"AUC {result.TestMetrics.Auc}");
        Assert.Contains(result.FeatureImportance!, f => f.Key.Contains("Ninki"));
        Assert.Equal(RunStatus.Completed, Assert.Single(await _runStore.GetAllRunsAsync()).Status);

        var storage = _services.GetRequiredService<IModelStorageService>();
        // The saved info copies the trainer, task, target, columns, parameters and both metric
        // sets from the training result, so loading can rebuild the model as it was trained.
        var info = new SavedModelInfo
        {
            Name = "top3", TrainerId = result.TrainerId, TaskType = result.TaskType, TargetType = result.TargetType,
            ScoreDirection = result.ScoreDirection, FeatureColumns = result.FeatureColumns, LabelColumn = result.LabelColumnName,
            Parameters = result.FinalParameters, ValidationMetrics = result.ValidationMetrics, TestMetrics = result.TestMetrics
        };
        Assert.True((await storage.SaveModelAutoAsync(new MLContext(), result.Model!, result.Schema!, info, result.TransformationStats)).IsSuccess);
        var listed = Assert.Single(storage.GetAllSavedModels());
        Assert.Equal("top3", listed.Name);

        var inference = _services.GetRequiredService<IModelInferenceService>();
        // Loading goes through the listed entry, not the in-memory model, so the save and load
        // round trip is what gets tested.
        var loaded = await inference.LoadModelAsync(listed);
        Assert.True(loaded.IsSuccess, loaded.ErrorMessage);
        // A race of the last sample day (the test split), scored horse by horse from its rows in the data set.
        await using var reader = new OaiDataReader();
        var (_, rows) = await reader.ReadAllAsync(_dataPath);
        // The last sample day is the one the default time-series split puts in the test set, so
        // the race scored was not trained on.
        var lastDay = rows.Max(r => r.RaceDate);
        // The first race of that day is sorted by ascending Ninki, so umabans[0] is the horse the
        // test treats as the favourite and umabans[^1] the outsider.
        var race = rows.Where(r => r.RaceDate == lastDay).GroupBy(r => r.RaceId).First()
            .OrderBy(r => Convert.ToInt32(r.Features["Ninki"])).ToList();
        var umabans = race.Select(r => Convert.ToInt32(r.Features["Umaban"])).ToArray();
        // The transformation stats come from the loaded model info, so rows are standardised with
        // the statistics saved at training time.
        var features = new InferenceTransformService().TransformBatch(
            race.Select(r => r.Features.ToDictionary(f => f.Key, f => f.Value!)).ToList(), loaded.Value.ModelInfo.TransformationStats!);
        var scored = inference.RunInference(loaded.Value, features, umabans);

        Assert.True(scored.IsSuccess, scored.ErrorMessage);
        Assert.Equal(race.Count, scored.Scores.Count);
        // Single also checks that every horse number is scored exactly once.
        var favourite = scored.Scores.Single(s => s.Umaban == umabans[0]);
        var outsider = scored.Scores.Single(s => s.Umaban == umabans[^1]);
        Assert.True(favourite.Probability > outsider.Probability);
    }

    [Fact]
    public async Task TorchSharpMlpTrainsAFewEpochs()
    {
        // Linux Arm64 has no LibTorch CPU package on NuGet (see README).
        if (OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.Arm64) return;

        // Tuning is switched on with a one-value grid, so grid search runs a single trial with
        // Epochs fixed at 3; the fixed seed keeps the run repeatable.
        var config = Config("torchsharp-mlp-binary", tuning: true);
        config.TuningConfig!.SearchSpace = new() { ["Epochs"] = [3] };
        config.Seed = 7;
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        // Convert.ToInt32 lets the check hold whatever numeric type the parameter dictionary
        // stores.
        Assert.Equal(3, Convert.ToInt32(trained.Value.FinalParameters["Epochs"]));
        Assert.True(trained.Value.TestMetrics!.Auc > 0.6, $"AUC {trained.Value.TestMetrics.Auc}");
    }

    [Fact]
    public async Task GridSearchOverTwoValuesPicksTheBetter()
    {
        var config = Config("lightgbm-binary", tuning: true);
        // The grid is 2 × 1, so there are exactly two trials: 1 iteration and 60 iterations, each
        // with 2 leaves.
        config.TuningConfig!.SearchSpace = new() { ["NumberOfIterations"] = [1, 60], ["NumberOfLeaves"] = [2] };
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var tuning = trained.Value.TuningResult!;
        Assert.Equal(2, tuning.AllTrials.Count);
        // MaxBy treats the higher validation score as better, which fits AUC, the metric for
        // binary classification.
        var better = tuning.AllTrials.MaxBy(t => t.ValidationScore)!;
        Assert.Equal(better.ValidationScore, tuning.BestValidationScore);
        // The final model must be trained with the iteration count of the better trial.
        Assert.Equal(Convert.ToInt32(better.Parameters["NumberOfIterations"]),
            Convert.ToInt32(trained.Value.FinalParameters["NumberOfIterations"]));
    }

    /// <summary>
    /// Every test trains a Top3Binary classifier on one thread. Grid-search mode is set even when
    /// tuning is off; it only takes effect when EnableTuning is true.
    /// </summary>
    private static TrainingConfig Config(string trainerId, bool tuning) => new()
    {
        TrainerId = trainerId,
        TaskType = TaskType.BinaryClassification,
        TargetType = TargetType.Top3Binary,
        ModelConfigName = "test",
        MaxDegreeOfParallelism = 1,
        TuningConfig = new HyperparameterSearchConfig { EnableTuning = tuning, Mode = SearchMode.GridSearch }
    };
}
