using System.Runtime.InteropServices;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.Inference;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.Services.Training.Evaluation;
using GalreMex.Services.Training.Execution;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using GalreMex.Services.Training.Tuning;
using GalreMex.Trainers.MLNet;
using GalreMex.Trainers.TorchSharp;
using GalreMex.Tests.DatasetGeneration;
using Microsoft.ML;

namespace GalreMex.Tests.Training;

/// <summary>
/// 学習ジョブ（学習・評価・保存・一覧・読込・推論、TorchSharp、グリッドサーチ）を、
/// プログラムと同じ組み合わせの実クラスで、サンプルデータから生成したデータセット（.oaidata）に対して通す。
/// </summary>
public sealed class TrainingJobTests : IAsyncLifetime
{
    private SampleRaceDb _db = null!;
    private string _dir = null!;
    private string _dataPath = null!;
    private RunStore _runStore = null!;
    private TrainingService _training = null!;

    public async Task InitializeAsync()
    {
        _db = await SampleRaceDb.CreateAsync();
        _dir = _db.Directory;
        var config = new ModelConfig
        {
            Name = "sample", DataGranularity = DataGranularity.Horse,
            Columns = new ColumnConfig { AnalysisData = ["Umaban", "Futan", "BaTaijyu", "SexCd", "Ninki"] },
            Transformations = new[] { "Futan", "BaTaijyu", "Ninki" }.ToDictionary(
                c => c, _ => new TransformationConfig { Type = TransformationType.Standardization }),
        };
        var data = await new DatasetGenerationService(_db.Services).GenerateOaiDataAsync(config, Path.Combine(_dir, "sample.oaidata"));
        Assert.True(data.Success, data.ErrorMessage);
        _dataPath = data.FilePath;
        var registry = new TrainerRegistry(new ITrainerProvider[]
        {
            new MLNetTrainerProvider(),
            new TorchSharpTrainerProvider(new TorchDeviceService(_dir, Path.Combine(_dir, "cuda"), () => false, null))
        });
        var tuner = new GridSearchTuner(new TuningSessionService(Path.Combine(_dir, "sessions")));
        _runStore = new RunStore(Path.Combine(_dir, "runs"));
        _training = new TrainingService(new DataPreparationService(), registry,
            new TrainingExecutionService(tuner), new TrainingEvaluationService(), _runStore);
    }

    public async Task DisposeAsync() => await _db.DisposeAsync();

    [Fact]
    public async Task LightGbmBinaryModelTrainsEvaluatesIsStoredListedLoadedAndScoresARace()
    {
        var config = Config("lightgbm-binary", tuning: false);
        config.SkipFeatureImportance = false;
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var result = trained.Value;
        Assert.True(result.TestMetrics!.Auc > 0.7, $"AUC {result.TestMetrics.Auc}");
        Assert.Contains(result.FeatureImportance!, f => f.Key.Contains("Ninki"));
        Assert.Equal(RunStatus.Completed, Assert.Single(await _runStore.GetAllRunsAsync()).Status);

        var storage = new ModelStorageService(modelsDirectoryOverride: Path.Combine(_dir, "models"));
        var info = new SavedModelInfo
        {
            Name = "top3", TrainerId = result.TrainerId, TaskType = result.TaskType, TargetType = result.TargetType,
            ScoreDirection = result.ScoreDirection, FeatureColumns = result.FeatureColumns, LabelColumn = result.LabelColumnName,
            Parameters = result.FinalParameters, ValidationMetrics = result.ValidationMetrics, TestMetrics = result.TestMetrics
        };
        Assert.True((await storage.SaveModelAutoAsync(new MLContext(), result.Model!, result.Schema!, info, result.TransformationStats)).IsSuccess);
        var listed = Assert.Single(storage.GetAllSavedModels());
        Assert.Equal("top3", listed.Name);

        using var inference = new ModelInferenceService(storage);
        var loaded = await inference.LoadModelAsync(listed);
        Assert.True(loaded.IsSuccess, loaded.ErrorMessage);
        // A race of the last sample day (the test split), scored horse by horse from its rows in the data set.
        await using var reader = new OaiDataReader();
        var (_, rows) = await reader.ReadAllAsync(_dataPath);
        var race = rows.Where(r => r.RaceDate == rows.Max(x => x.RaceDate)).GroupBy(r => r.RaceId).First().ToList();
        var features = new InferenceTransformService().TransformBatch(
            race.Select(r => r.Features.ToDictionary(f => f.Key, f => f.Value!)).ToList(), loaded.Value.ModelInfo.TransformationStats!);
        var scored = inference.RunInference(loaded.Value, features, race.Select(r => Convert.ToInt32(r.Features["Umaban"])).ToArray());

        Assert.True(scored.IsSuccess, scored.ErrorMessage);
        Assert.Equal(race.Count, scored.Scores.Count);
        int UmabanOfNinki(Func<IEnumerable<DatasetRow>, DatasetRow> pick) => Convert.ToInt32(pick(race).Features["Umaban"]);
        var favourite = scored.Scores.Single(s => s.Umaban == UmabanOfNinki(r => r.MinBy(x => Convert.ToInt32(x.Features["Ninki"]))!));
        var outsider = scored.Scores.Single(s => s.Umaban == UmabanOfNinki(r => r.MaxBy(x => Convert.ToInt32(x.Features["Ninki"]))!));
        Assert.True(favourite.Probability > outsider.Probability);
    }

    [Fact]
    public async Task TorchSharpMlpTrainsAFewEpochs()
    {
        // Linux Arm64 has no LibTorch CPU package on NuGet (see README).
        if (OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.Arm64) return;

        var config = Config("torchsharp-mlp-binary", tuning: true);
        config.TuningConfig!.SearchSpace = new() { ["Epochs"] = [3] };
        config.Seed = 7;
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        Assert.Equal(3, Convert.ToInt32(trained.Value.FinalParameters["Epochs"]));
        Assert.True(trained.Value.TestMetrics!.Auc > 0.6, $"AUC {trained.Value.TestMetrics.Auc}");
    }

    [Fact]
    public async Task GridSearchOverTwoValuesPicksTheBetter()
    {
        var config = Config("lightgbm-binary", tuning: true);
        config.TuningConfig!.SearchSpace = new() { ["NumberOfIterations"] = [1, 60], ["NumberOfLeaves"] = [2] };
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var tuning = trained.Value.TuningResult!;
        Assert.Equal(2, tuning.AllTrials.Count);
        var better = tuning.AllTrials.MaxBy(t => t.ValidationScore)!;
        Assert.Equal(better.ValidationScore, tuning.BestValidationScore);
        Assert.Equal(Convert.ToInt32(better.Parameters["NumberOfIterations"]),
            Convert.ToInt32(trained.Value.FinalParameters["NumberOfIterations"]));
    }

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
