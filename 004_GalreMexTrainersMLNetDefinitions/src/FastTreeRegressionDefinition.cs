/*
 * Describes the FastTree boosted-tree regression trainer: its identity, four tunable
 * hyperparameters with defaults, ranges and search grids, and how to build an ML.NET estimator
 * from a parameter dictionary. GetDefaultParameters and GetDefaultSearchSpace are both projections
 * of the Hyperparameters list. GetSearchSpaceWithIterations starts from that default grid and may
 * override the NumberOfTrees entry. CreateTrainer reads the same names back from the caller's
 * dictionary and falls back to literal defaults, so names and defaults must stay in step across
 * the class.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.FastTree;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// FastTreeRegression学習器の定義
/// </summary>
public class FastTreeRegressionDefinition : ITrainerDefinition
{
    /// <inheritdoc/>
    public string Id => "fasttree-regression";

    /// <inheritdoc/>
    public string DisplayName => "FastTree";

    /// <inheritdoc/>
    public string Description => "高速な決定木ベースのブースティング。";

    /// <inheritdoc/>
    public TaskType SupportedTask => TaskType.Regression;

    /// <inheritdoc/>
    public bool SupportsFeatureImportance => true;

    /// <inheritdoc/>
    public bool IsTorchSharpBased => false;

    /// <inheritdoc/>
    public string? IterationParameterName => "NumberOfTrees";

    /// <inheritdoc/>
    public string? IterationParameterDisplayName => "木の数";

    /// <inheritdoc/>
    public int[] DefaultIterationSearchValues => [50, 100, 200, 500];

    /// <inheritdoc/>
    public bool SupportsModelLevelEarlyStopping => false;

    /// <inheritdoc/>
    public int? EarlyStoppingIterationValue => 500;

    /// <inheritdoc/>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters =>
    [
        new()
        {
            // Each DefaultValue here is repeated as the fallback literal in CreateTrainer (0.2,
            // 20, 100, 10), so changing only one makes an empty dictionary train differently from
            // GetDefaultParameters. MinValue and MaxValue are not checked in this class.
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

    /// <inheritdoc/>
    public Dictionary<string, object> GetDefaultParameters()
    {
        // The expression-bodied property builds a new list on every read, so each call returns an
        // independent dictionary keyed by Name; a duplicated Name would make ToDictionary throw.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
    }

    /// <inheritdoc/>
    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Entries whose DefaultSearchValues is null are dropped rather than mapped to null. All
        // four have grids here, so the result has four keys.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(
                h => h.Name,
                h => h.DefaultSearchValues!);
    }

    /// <inheritdoc/>
    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[]? customIterationValues)
    {
        var searchSpace = GetDefaultSearchSpace();
        // With null or empty input the NumberOfTrees grid stays [50, 100, 200] from the
        // hyperparameter list, not the four-value DefaultIterationSearchValues.
        if (IterationParameterName != null && customIterationValues != null && customIterationValues.Length > 0)
        {
            // This replaces the grid rather than merging into it. Passing [300, 600] gives
            // NumberOfTrees = [300, 600] and leaves the other three grids unchanged.
            searchSpace[IterationParameterName] = customIterationValues.Cast<object>().ToArray();
        }
        return searchSpace;
    }

    /// <inheritdoc/>
    public IEstimator<ITransformer> CreateTrainer(
        MLContext mlContext,
        Dictionary<string, object> parameters,
        string labelColumnName = "Label",
        string featureColumnName = "Features")
    {
        // Values may arrive as any convertible boxed type. Convert.ToInt32 turns 50.0 into 50,
        // rounds 50.5 to the even 50, and throws FormatException on an unparsable string. Keys not
        // read here are ignored except by GetThreadCount, which gets the whole dictionary.
        var options = new FastTreeRegressionTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            LearningRate = Convert.ToDouble(parameters.GetValueOrDefault("LearningRate", 0.2)),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 20)),
            NumberOfTrees = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfTrees", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 10)),
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters)
        };

        return mlContext.Regression.Trainers.FastTree(options);
    }
}
