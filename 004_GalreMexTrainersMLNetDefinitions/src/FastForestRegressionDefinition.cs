/*
 * Describes an ML.NET FastForest regression trainer in the same shape as its binary counterpart,
 * differing only in Id, task type, options class and the regression catalogue used. It uses the
 * same three integer hyperparameters, defaults, ranges and search values. Both dictionary methods
 * read the Hyperparameters list, and CreateTrainer maps a parameter dictionary onto
 * FastForestRegressionTrainer options.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.FastTree;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// ML.NET FastForest回帰トレーナー定義
/// ランダムフォレスト。過学習に強く安定した性能。
/// </summary>
public class FastForestRegressionDefinition : ITrainerDefinition
{
    public string Id => "fastforest-regression";

    public string DisplayName => "FastForest";

    public string Description => "ランダムフォレスト。過学習に強く安定した性能。";

    public TaskType SupportedTask => TaskType.Regression;

    public bool SupportsFeatureImportance => true;

    public bool IsTorchSharpBased => false;

    /// <summary>
    /// GetSearchSpaceWithIterations uses this name as the key to overwrite, so it must match a Name
    /// in Hyperparameters.
    /// </summary>
    public string? IterationParameterName => "NumberOfTrees";

    public string? IterationParameterDisplayName => "木の数";

    public int[]? DefaultIterationSearchValues => [50, 100, 200, 500];

    public bool SupportsModelLevelEarlyStopping => false;

    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// The list is re-created on each read. Duplicate names would make both ToDictionary calls
    /// throw.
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
        // Each DefaultValue is asserted non-null with the null-forgiving operator, so a null
        // default would enter the dictionary as null.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue!);
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Only entries with a non-null DefaultSearchValues appear, keyed by Name.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }

    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var space = GetDefaultSearchSpace();
        // A null array short-circuits through ?. to a false comparison, so null and empty arrays
        // both keep the default tree-count values.
        if (IterationParameterName != null && customIterationValues?.Length > 0)
        {
            // Each int is boxed into object to fit the dictionary's value type.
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
        // The fallback numbers mirror each hyperparameter's DefaultValue. Values are converted
        // with Convert.ToInt32, so boxed longs, doubles and numeric strings are accepted, and a
        // double is rounded to the nearest integer.
        var options = new FastForestRegressionTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 20)),
            NumberOfTrees = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfTrees", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 10))
        };

        // The estimator is returned untrained for the caller to fit.
        return mlContext.Regression.Trainers.FastForest(options);
    }
}
