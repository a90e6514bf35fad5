/*
 * Describes an ML.NET FastForest binary classifier to the training service. It supplies fixed
 * identity and capability values, a catalogue of three integer hyperparameters with defaults,
 * ranges and search values, and a factory that turns a parameter dictionary into a configured
 * estimator. The default-parameter and search-space methods both derive their dictionaries from
 * the Hyperparameters list. CreateTrainer reads the same names, falling back to the same numbers
 * when a key is absent.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.FastTree;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// ML.NET FastForest二値分類トレーナー定義
/// ランダムフォレスト。過学習に強く安定した性能。
/// </summary>
public class FastForestBinaryDefinition : ITrainerDefinition
{
    public string Id => "fastforest-binary";

    public string DisplayName => "FastForest";

    public string Description => "ランダムフォレスト。過学習に強く安定した性能。";

    public TaskType SupportedTask => TaskType.BinaryClassification;

    public bool SupportsFeatureImportance => true;

    public bool IsTorchSharpBased => false;

    /// <summary>
    /// Names the catalogue entry that GetSearchSpaceWithIterations overrides, so custom iteration
    /// values replace the NumberOfTrees search values.
    /// </summary>
    public string? IterationParameterName => "NumberOfTrees";

    public string? IterationParameterDisplayName => "木の数";

    public int[]? DefaultIterationSearchValues => [50, 100, 200, 500];

    public bool SupportsModelLevelEarlyStopping => false;

    /// <summary>
    /// 500 equals the largest entry in DefaultIterationSearchValues.
    /// </summary>
    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// A new list is built on every access. Names must stay unique because the dictionary builders
    /// below key on Name, and ToDictionary throws on a duplicate key.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters =>
    [
        new()
        {
            Name = "NumberOfLeaves",
            DisplayName = "葉の数",
            Description = "各木の最大葉数",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 20,
            MinValue = 2,
            MaxValue = 256,
            DefaultSearchValues = [10, 20, 50]
        },
        new()
        {
            Name = "NumberOfTrees",
            DisplayName = "木の数",
            Description = "フォレストに含める木の数",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 100,
            MinValue = 10,
            MaxValue = 1000,
            DefaultSearchValues = [50, 100, 200]
        },
        new()
        {
            Name = "MinimumExampleCountPerLeaf",
            DisplayName = "葉の最小サンプル数",
            Description = "葉ノードに必要な最小サンプル数",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 10,
            MinValue = 1,
            MaxValue = 100,
            DefaultSearchValues = [5, 10, 20]
        }
    ];

    public Dictionary<string, object> GetDefaultParameters()
    {
        // Yields {NumberOfLeaves: 20, NumberOfTrees: 100, MinimumExampleCountPerLeaf: 10}.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue!);
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Entries whose DefaultSearchValues is null are left out of the search space entirely.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }

    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var space = GetDefaultSearchSpace();
        // A null or empty array keeps the defaults. For example, [300, 600] replaces
        // NumberOfTrees' [50, 100, 200] while the other two entries stay.
        if (IterationParameterName != null && customIterationValues?.Length > 0)
        {
            space[IterationParameterName] = customIterationValues.Cast<object>().ToArray();
        }
        return space;
    }

    public IEstimator<ITransformer> CreateTrainer(
        MLContext mlContext,
        Dictionary<string, object> parameters,
        string labelColumnName = "Label",
        string featureColumnName = "Features")
    {
        // Convert.ToInt32 accepts a boxed int, long, double or numeric string. A double is rounded
        // half to even, so 20.5 gives 20, and a non-numeric string throws FormatException.
        var options = new FastForestBinaryTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 20)),
            NumberOfTrees = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfTrees", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 10))
        };

        // The estimator comes back unfitted; no training happens until the caller fits it to data.
        return mlContext.BinaryClassification.Trainers.FastForest(options);
    }
}
