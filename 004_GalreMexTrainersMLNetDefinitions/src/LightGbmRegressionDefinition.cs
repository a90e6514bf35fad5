/*
 * Declares a LightGBM regression trainer: fixed metadata, four tunable hyperparameters with
 * defaults, ranges and search values, and a factory that turns a parameter dictionary into an
 * ML.NET LightGBM estimator. The default-parameter and search-space methods both derive their
 * dictionaries from the Hyperparameters list, and CreateTrainer reads the same names back. A name
 * changed in one place must therefore change in the others.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.LightGbm;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

public class LightGbmRegressionDefinition : ITrainerDefinition
{
    public string Id => "lightgbm-regression";
    public string DisplayName => "LightGBM";
    public string Description => "高精度な勾配ブースティング。大規模データに最適。";
    public TaskType SupportedTask => TaskType.Regression;
    public bool SupportsFeatureImportance => true;
    public bool IsTorchSharpBased => false;
    public string? IterationParameterName => "NumberOfIterations";
    public string IterationParameterDisplayName => "木の数（反復回数）";
    public int[] DefaultIterationSearchValues => [50, 100, 200, 500];
    public bool SupportsModelLevelEarlyStopping => false;
    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// Being expression-bodied, this builds a new list on every access. Each Name becomes a
    /// dictionary key for the methods below and must stay unique, because ToDictionary throws on a
    /// duplicate key.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters =>
    [
        new() { Name = "LearningRate", DisplayName = "学習率", Description = "各ブースティングステップの学習率", ParameterType = HyperparameterType.Float, DefaultValue = 0.1, MinValue = 0.001, MaxValue = 1.0, DefaultSearchValues = [0.01, 0.05, 0.1] },
        new() { Name = "NumberOfLeaves", DisplayName = "葉の数", Description = "各木の最大葉数", ParameterType = HyperparameterType.Integer, DefaultValue = 31, MinValue = 2, MaxValue = 256, DefaultSearchValues = [15, 31, 63] },
        new() { Name = "NumberOfIterations", DisplayName = "木の数", Description = "ブースティングの反復回数", ParameterType = HyperparameterType.Integer, DefaultValue = 100, MinValue = 10, MaxValue = 1000, DefaultSearchValues = [50, 100, 200] },
        new() { Name = "MinimumExampleCountPerLeaf", DisplayName = "葉の最小サンプル数", Description = "葉ノードに必要な最小サンプル数", ParameterType = HyperparameterType.Integer, DefaultValue = 20, MinValue = 1, MaxValue = 100, DefaultSearchValues = [10, 20, 50] }
    ];

    public Dictionary<string, object> GetDefaultParameters() =>
        Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);

    public Dictionary<string, object[]> GetDefaultSearchSpace() =>
        Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);

    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var searchSpace = GetDefaultSearchSpace();
        if (IterationParameterName != null && customIterationValues is { Length: > 0 })
        {
            // Only the iteration entry is replaced. With input [300, 600], the NumberOfIterations
            // values [50, 100, 200] become [300, 600]. A null or empty array leaves the
            // hyperparameter's own list in place.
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
        // Each GetValueOrDefault fallback repeats the declared DefaultValue, so a missing key
        // gives the same settings as GetDefaultParameters. Convert.ToInt32 also accepts a double
        // such as 63.0 from a search grid, and throws if a value cannot be converted.
        var options = new LightGbmRegressionTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters),
            LearningRate = Convert.ToDouble(parameters.GetValueOrDefault("LearningRate", 0.1)),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 31)),
            NumberOfIterations = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfIterations", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 20))
        };

        return mlContext.Regression.Trainers.LightGbm(options);
    }
}
