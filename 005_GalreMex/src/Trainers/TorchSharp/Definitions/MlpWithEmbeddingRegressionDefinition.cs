/*
 * Describes a regression trainer built on TorchSharp and builds its estimator from caller
 * parameters. Every default and search value comes from the Hyperparameters list:
 * GetDefaultParameters and GetDefaultSearchSpace derive from it, and GetSearchSpaceWithIterations
 * copies the default search space before optionally replacing the Epochs values. CreateTrainer
 * merges caller parameters over the defaults and passes them, with the injected device provider
 * and the column names, to TorchSharpWithEmbeddingEstimator as a regression task.
 */
using Microsoft.ML;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Trainers.TorchSharp;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;

namespace GalreMex.Trainers.TorchSharp.Definitions;

/// <summary>
/// MLP + Embedding 回帰トレーナーの定義
/// </summary>
public class MlpWithEmbeddingRegressionDefinition : ITrainerDefinition
{
    /// <summary>
    /// Handed to each estimator built by CreateTrainer; the constructor rejects null.
    /// </summary>
    private readonly Services.Training.Trainers.TorchSharp.Utils.ITorchDeviceProvider _deviceProvider;

    public MlpWithEmbeddingRegressionDefinition(Services.Training.Trainers.TorchSharp.Utils.ITorchDeviceProvider deviceProvider)
    {
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
    }

    public string Id => "torchsharp-mlp-embedding-regression";
    public string DisplayName => "MLP + Embedding 回帰 (TorchSharp)";
    public string Description => "TorchSharpによる埋め込み層付き多層パーセプトロン。カテゴリ変数を効果的に処理する回帰モデル。";
    public TaskType SupportedTask => TaskType.Regression;
    public bool SupportsFeatureImportance => false;
    public bool IsTorchSharpBased => true;
    
    /// <summary>
    /// Used as a dictionary key in GetSearchSpaceWithIterations, so it must equal the Epochs
    /// entry's Name exactly.
    /// </summary>
    public string IterationParameterName => "Epochs";
    public string IterationParameterDisplayName => "エポック数";
    /// <summary>
    /// A separate literal from the Epochs entry's DefaultSearchValues; the two are not linked.
    /// </summary>
    public int[] DefaultIterationSearchValues => [30, 50, 100];
    public bool SupportsModelLevelEarlyStopping => true;
    public int? EarlyStoppingIterationValue => 200;

    /// <summary>
    /// Rebuilt on every read, so each caller gets its own list. Names must be unique, because the
    /// default methods key dictionaries by Name and ToDictionary throws on duplicates.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters => new List<HyperparameterDefinition>
    {
        new()
        {
            Name = "LearningRate",
            DisplayName = "学習率",
            Description = "Adamオプティマイザの学習率",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.001,
            MinValue = 0.00001,
            MaxValue = 0.1,
            DefaultSearchValues = [0.0001, 0.001, 0.01]
        },
        new()
        {
            Name = "Epochs",
            DisplayName = "エポック数",
            Description = "学習のエポック数",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 50,
            MinValue = 10,
            MaxValue = 500,
            DefaultSearchValues = [30, 50, 100]
        },
        new()
        {
            Name = "BatchSize",
            DisplayName = "バッチサイズ",
            Description = "ミニバッチのサイズ",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 64,
            MinValue = 16,
            MaxValue = 512,
            DefaultSearchValues = [32, 64, 128]
        },
        new()
        {
            Name = "DropoutRate",
            DisplayName = "ドロップアウト率",
            Description = "過学習防止のためのドロップアウト率",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.2,
            MinValue = 0.0,
            MaxValue = 0.5,
            DefaultSearchValues = [0.1, 0.2, 0.3]
        },
        new()
        {
            Name = "WeightDecay",
            DisplayName = "重み減衰",
            Description = "L2正則化の係数",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.0001,
            MinValue = 0.0,
            MaxValue = 0.01,
            DefaultSearchValues = [0.00001, 0.0001, 0.001]
        }
    };

    public Dictionary<string, object> GetDefaultParameters()
    {
        // DefaultValue is object, so the five entries are boxed, e.g. WeightDecay as double 0.0001
        // and BatchSize as int 64.
        var defaults = Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
        // These two keys have no Hyperparameters entry, so they carry no range and never enter the
        // search space; CreateTrainer parameters can still replace these strings.
        defaults["HiddenSizes"] = "128,64,32";
        defaults["Activation"] = "ReLU";
        return defaults;
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Definitions whose DefaultSearchValues is null are skipped; here all five are included.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }

    /// <summary>
    /// 反復回数のカスタム値付き探索空間を取得
    /// </summary>
    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        // Newly built per call, so replacing Epochs below does not alter the defaults seen later.
        var searchSpace = GetDefaultSearchSpace();
        // A null or empty array leaves Epochs at [30, 50, 100]; [200] instead stores a single
        // boxed 200.
        if (IterationParameterName != null && customIterationValues != null && customIterationValues.Length > 0)
        {
            // カスタム値で上書き
            searchSpace[IterationParameterName] = customIterationValues.Cast<object>().ToArray();
        }
        return searchSpace;
    }

    public IEstimator<ITransformer> CreateTrainer(
        MLContext mlContext,
        Dictionary<string, object> parameters,
        string labelColumnName = "Label",
        string featureColumnName = "Features")
    {
        // Starting from the defaults fills every key the caller leaves out; parameters {BatchSize:
        // 128} give BatchSize 128 with Epochs 50 and Activation ReLU unchanged.
        var fullParams = GetDefaultParameters();
        foreach (var kvp in parameters)
        {
            // Caller values overwrite defaults and extra keys pass through unvalidated; no range
            // check is made here. A null parameters dictionary throws when enumerated.
            fullParams[kvp.Key] = kvp.Value;
        }

        // mlContext goes unused; the estimator receives only the provider, merged parameters,
        // column names and the regression task type.
        return new TorchSharpWithEmbeddingEstimator(
            _deviceProvider,
            fullParams, 
            labelColumnName, 
            featureColumnName,
            TaskType.Regression);
    }
}
