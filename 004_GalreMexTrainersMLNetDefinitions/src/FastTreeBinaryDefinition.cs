/*
 * Describes an ML.NET FastTree boosted-tree binary classifier to the training service. It has four
 * hyperparameters: a floating-point learning rate plus leaf count, tree count and minimum samples
 * per leaf. The default-parameter and search-space dictionaries are both built from the
 * Hyperparameters list. GetSearchSpaceWithIterations may swap in custom tree counts, and
 * CreateTrainer converts whatever parameter values arrive into FastTreeBinaryTrainer options,
 * using built-in defaults for missing keys.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.FastTree;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// ML.NET FastTree二値分類トレーナー定義
/// 高速な決定木ベースのブースティング。
/// </summary>
public class FastTreeBinaryDefinition : ITrainerDefinition
{
    public string Id => "fasttree-binary";

    public string DisplayName => "FastTree";

    public string Description => "高速な決定木ベースのブースティング。";

    public TaskType SupportedTask => TaskType.BinaryClassification;

    public bool SupportsFeatureImportance => true;

    public bool IsTorchSharpBased => false;

    /// <summary>
    /// Custom iteration values supplied to GetSearchSpaceWithIterations overwrite the search values
    /// of the NumberOfTrees entry, which this name matches.
    /// </summary>
    public string? IterationParameterName => "NumberOfTrees";

    public string? IterationParameterDisplayName => "木の数";

    public int[]? DefaultIterationSearchValues => [50, 100, 200, 500];

    public bool SupportsModelLevelEarlyStopping => false;

    /// <summary>
    /// Matches the largest value in DefaultIterationSearchValues.
    /// </summary>
    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// A fresh list is built on each access. Every dictionary built from it is keyed on Name, so
    /// names must not repeat.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters =>
    [
        new()
        {
            // DefaultValue 0.2 is boxed as a double, so GetDefaultParameters hands a double back
            // for this key.
            Name = "LearningRate",
            DisplayName = "学習率",
            Description = "各ブースティングステップの学習率",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.2,
            MinValue = 0.001,
            MaxValue = 1.0,
            DefaultSearchValues = [0.1, 0.2, 0.3]
        },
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
            Description = "アンサンブルに含める木の数",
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
        // Yields {LearningRate: 0.2, NumberOfLeaves: 20, NumberOfTrees: 100,
        // MinimumExampleCountPerLeaf: 10}.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue!);
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // The search space covers only entries with search values, giving 3 × 3 × 3 × 3 = 81
        // combinations with the current lists.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }

    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var space = GetDefaultSearchSpace();
        // With customIterationValues [100, 400], NumberOfTrees becomes [100, 400] and the space
        // shrinks to 54 combinations. Null or empty input changes nothing.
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
        var options = new FastTreeBinaryTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters),
            LearningRate = Convert.ToDouble(parameters.GetValueOrDefault("LearningRate", 0.2)),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 20)),
            NumberOfTrees = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfTrees", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 10))
        };

        // The estimator is returned unfitted; training starts only when the caller fits it.
        return mlContext.BinaryClassification.Trainers.FastTree(options);
    }
}
