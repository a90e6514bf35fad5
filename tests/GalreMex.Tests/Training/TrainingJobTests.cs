using System.Runtime.InteropServices;
using System.Text;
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
using Microsoft.ML;
using Parquet;
using Parquet.Schema;

namespace GalreMex.Tests.Training;

/// <summary>
/// 学習ジョブ（学習・評価・保存・一覧・読込・推論、TorchSharp、グリッドサーチ）を、
/// プログラムと同じ組み合わせの実クラスで、テストが作る小さな .oaidata に対して通す。
/// </summary>
public sealed class TrainingJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("galremex-training-").FullName;
    private readonly string _dataPath;
    private readonly RunStore _runStore;
    private readonly TrainingService _training;

    public TrainingJobTests()
    {
        _dataPath = Path.Combine(_dir, "races.oaidata");
        WriteDataset(_dataPath, races: 60);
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

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task LightGbmBinaryModelTrainsEvaluatesIsStoredListedLoadedAndScoresARace()
    {
        var config = Config("lightgbm-binary", tuning: false);
        config.SkipFeatureImportance = false;
        var trained = await _training.TrainFromOaiDataAsync(config, _dataPath, new DatasetSplitOptions(), null);

        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var result = trained.Value;
        Assert.True(result.TestMetrics!.Auc > 0.7, $"AUC {result.TestMetrics.Auc}");
        Assert.Contains(result.FeatureImportance!, f => f.Key.Contains("Speed"));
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
        var horses = Enumerable.Range(1, 8)
            .Select(u => new Dictionary<string, object> { ["Speed"] = 50.0 + u * 5, ["Noise"] = 0.5 }).ToList();
        var features = new InferenceTransformService().TransformBatch(horses, loaded.Value.ModelInfo.TransformationStats!);
        var scored = inference.RunInference(loaded.Value, features, Enumerable.Range(1, 8).ToArray());

        Assert.True(scored.IsSuccess, scored.ErrorMessage);
        Assert.Equal(8, scored.Scores.MaxBy(s => s.Probability)!.Umaban);
        Assert.Equal(1, scored.Scores.MinBy(s => s.Probability)!.Umaban);
    }

    [Fact]
    public async Task TorchSharpMlpTrainsAFewEpochs()
    {
        // Linux Arm64 has no LibTorch CPU package on NuGet, and LibTorch 2.10 needs libstdc++ of GCC 13 or later (see README).
        if (OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.Arm64) return;
        if (LibStdCxxTooOld()) return;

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

    /// <summary>LibTorchSharp 0.107 needs GLIBCXX_3.4.32 (GCC 13); Debian 12 ships GCC 12's libstdc++.</summary>
    private static bool LibStdCxxTooOld()
    {
        const string path = "/lib/x86_64-linux-gnu/libstdc++.so.6";
        return OperatingSystem.IsLinux() && File.Exists(path)
            && File.ReadAllBytes(path).AsSpan().IndexOf("GLIBCXX_3.4.32"u8) < 0;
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

    /// <summary>
    /// .oaidata（32バイトのヘッダー + メタデータJSON + Parquet）を書く。速い馬ほど着順が良い。
    /// </summary>
    internal static void WriteDataset(string path, int races)
    {
        var random = new Random(1);
        var raceIds = new List<string>();
        var dates = new List<int>();
        var umabans = new List<int>();
        var ranks = new List<int>();
        var speeds = new List<double>();
        var noises = new List<double>();
        for (var r = 0; r < races; r++)
        {
            var speed = Enumerable.Range(0, 8).Select(_ => 50 + random.NextDouble() * 40).ToArray();
            var order = Enumerable.Range(0, 8).OrderByDescending(i => speed[i] + random.NextDouble() * 10).ToList();
            for (var h = 0; h < 8; h++)
            {
                raceIds.Add($"2024{r:D4}");
                dates.Add(20240101 + r);
                umabans.Add(h + 1);
                ranks.Add(order.IndexOf(h) + 1);
                speeds.Add(speed[h]);
                noises.Add(random.NextDouble());
            }
        }

        var metadata = new OaiDataMetadata
        {
            ConfigName = "test",
            RecordCount = raceIds.Count,
            Columns = new ColumnConfig { Identifiers = ["RaceId", "Umaban", "ActualRank"], AnalysisData = ["Speed", "Noise"] },
            ColumnInfos =
            [
                new OaiColumnInfo { Name = "Speed", DataType = "double", ScaleType = ScaleType.Ratio },
                new OaiColumnInfo { Name = "Noise", DataType = "double", ScaleType = ScaleType.Ratio }
            ]
        };
        var json = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(metadata));

        using var file = File.Create(path);
        file.Write(new OaiDataHeader { MetadataSize = (uint)json.Length }.ToBytes());
        file.Write(json);
        var fields = new DataField[]
        {
            new DataField<string>("RaceId"), new DataField<int>("RaceDate"), new DataField<int>("Umaban"),
            new DataField<int>("ActualRank"), new DataField<double>("Speed"), new DataField<double>("Noise")
        };
        using var parquet = new MemoryStream();
        Task.Run(async () =>
        {
            await using var writer = await ParquetWriter.CreateAsync(new ParquetSchema(fields), parquet);
            using var group = writer.CreateRowGroup();
            await group.WriteAsync(fields[0], raceIds);
            await group.WriteAsync<int>(fields[1], dates.ToArray());
            await group.WriteAsync<int>(fields[2], umabans.ToArray());
            await group.WriteAsync<int>(fields[3], ranks.ToArray());
            await group.WriteAsync<double>(fields[4], speeds.ToArray());
            await group.WriteAsync<double>(fields[5], noises.ToArray());
        }).GetAwaiter().GetResult();
        file.Write(parquet.ToArray());
    }
}
