/*
 * Describes the LightGBM binary-classification trainer, including its identity, four tunable
 * hyperparameters and the rules for turning a parameter dictionary into an ML.NET estimator.
 * GetDefaultParameters and GetDefaultSearchSpace are projections of the Hyperparameters list, and
 * GetSearchSpaceWithIterations can swap in caller-supplied NumberOfIterations values.
 * CreateTrainer reads those names back with literal fallbacks. It also honours one extra flag,
 * UseUnbalancedClassHandling, which is not declared as a hyperparameter and so never appears in
 * the defaults or the search grid.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.LightGbm;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// LightGBM Binary分類学習器の定義
/// </summary>
public class LightGbmBinaryDefinition : ITrainerDefinition
{
    /// <inheritdoc/>
    public string Id => "lightgbm-binary";

    /// <inheritdoc/>
    public string DisplayName => "LightGBM";

    /// <inheritdoc/>
    public string Description => "高精度な勾配ブースティング。大規模データに最適。";

    /// <inheritdoc/>
    public TaskType SupportedTask => TaskType.BinaryClassification;

    /// <inheritdoc/>
    public bool SupportsFeatureImportance => true;

    /// <inheritdoc/>
    public bool IsTorchSharpBased => false;

    /// <inheritdoc/>
    public string? IterationParameterName => "NumberOfIterations";

    /// <inheritdoc/>
    public string? IterationParameterDisplayName => "木の数（反復回数）";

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
            // The defaults here (0.1, 31, 100, 20) are repeated as fallbacks in CreateTrainer and
            // must be changed together. MinValue and MaxValue are descriptive only, since nothing
            // in this class enforces them.
            Name = "LearningRate",
            DisplayName = "学習率",
            Description = "各ブースティングステップの学習率",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.1,
            MinValue = 0.001,
            MaxValue = 1.0,
            DefaultSearchValues = [0.01, 0.05, 0.1]
        },
        new()
        {
            Name = "NumberOfLeaves",
            DisplayName = "葉の数",
            Description = "各木の最大葉数",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 31,
            MinValue = 2,
            MaxValue = 256,
            DefaultSearchValues = [15, 31, 63]
        },
        new()
        {
            Name = "NumberOfIterations",
            DisplayName = "木の数",
            Description = "ブースティングの反復回数",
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
            DefaultValue = 20,
            MinValue = 1,
            MaxValue = 100,
            DefaultSearchValues = [10, 20, 50]
        }
    ];

    /// <inheritdoc/>
    public Dictionary<string, object> GetDefaultParameters()
    {
        // A fresh dictionary is built from a new list on every call. It holds only the four
        // declared names, so UseUnbalancedClassHandling is absent and CreateTrainer treats it as
        // false.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
    }

    /// <inheritdoc/>
    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Hyperparameters without a grid would be skipped, but all four have one here.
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
        // If the input is null or has no elements, the method returns the default grid, so
        // NumberOfIterations remains [50, 100, 200].
        if (IterationParameterName != null && customIterationValues != null && customIterationValues.Length > 0)
        {
            // The custom list replaces the NumberOfIterations grid outright. For example, [150,
            // 400] becomes the only candidates for that key, and each int is boxed to fit
            // object[].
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
        // Conversions accept any convertible type: 31.0 becomes 31, and the string "true" or a
        // nonzero number turns on UnbalancedSets. Unparsable strings throw. The thread count is
        // derived from the whole dictionary.
        var options = new LightGbmBinaryTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            LearningRate = Convert.ToDouble(parameters.GetValueOrDefault("LearningRate", 0.1)),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 31)),
            NumberOfIterations = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfIterations", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 20)),
            UnbalancedSets = Convert.ToBoolean(parameters.GetValueOrDefault("UseUnbalancedClassHandling", false)),
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters)
        };

        // The result is an unfitted estimator. Fitting needs data with the named label and feature
        // columns.
        return mlContext.BinaryClassification.Trainers.LightGbm(options);
    }
}
