/*
 * Declares an SDCA logistic-regression binary classifier with L1, L2 and iteration
 * hyperparameters, and turns a parameter dictionary into the ML.NET estimator. Defaults and search
 * grids are projected from the Hyperparameters list by name. CreateTrainer reads the same names
 * back, falling back to the declared defaults for any key that is absent.
 */
using Microsoft.ML;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

public class SdcaLogisticRegressionDefinition : ITrainerDefinition
{
    public string Id => "sdca-logistic";
    public string DisplayName => "SDCA（ロジスティック回帰）";
    public string Description => "確率的双対座標上昇法。線形モデル、大規模スパースデータ向け。";
    public TaskType SupportedTask => TaskType.BinaryClassification;
    public bool SupportsFeatureImportance => false;
    public bool IsTorchSharpBased => false;
    /// <summary>
    /// The iteration key here is MaximumNumberOfIterations, so GetSearchSpaceWithIterations
    /// overrides that entry rather than one called NumberOfIterations.
    /// </summary>
    public string? IterationParameterName => "MaximumNumberOfIterations";
    public string IterationParameterDisplayName => "最大反復回数";
    public int[] DefaultIterationSearchValues => [50, 100, 200, 500];
    public bool SupportsModelLevelEarlyStopping => false;
    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// Each access builds a new list, and the default search space holds three lists of three
    /// values each. L1 defaults to 0.0, so the default parameters apply no L1 penalty.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters =>
    [
        new() { Name = "L2Regularization", DisplayName = "L2正則化", Description = "過学習を防ぐためのL2正則化パラメータ", ParameterType = HyperparameterType.Float, DefaultValue = 0.001, MinValue = 0.00001, MaxValue = 1.0, DefaultSearchValues = [0.0001, 0.001, 0.01] },
        new() { Name = "L1Regularization", DisplayName = "L1正則化", Description = "スパース性を促進するL1正則化パラメータ", ParameterType = HyperparameterType.Float, DefaultValue = 0.0, MinValue = 0.0, MaxValue = 1.0, DefaultSearchValues = [0.0, 0.0001, 0.001] },
        new() { Name = "MaximumNumberOfIterations", DisplayName = "最大反復回数", Description = "最適化の最大反復回数", ParameterType = HyperparameterType.Integer, DefaultValue = 100, MinValue = 10, MaxValue = 1000, DefaultSearchValues = [50, 100, 200] }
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
            // A null or empty array keeps the declared [50, 100, 200]. Otherwise the given values
            // replace it, boxed as objects to match the dictionary's value type.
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
        // Regularization values are narrowed to float for the options. A key present with a value
        // Convert cannot handle, such as a non-numeric string, throws here before any trainer is
        // built.
        var l2Reg = Convert.ToSingle(parameters.GetValueOrDefault("L2Regularization", 0.001));
        var l1Reg = Convert.ToSingle(parameters.GetValueOrDefault("L1Regularization", 0.0));
        var maxIterations = Convert.ToInt32(parameters.GetValueOrDefault("MaximumNumberOfIterations", 100));

        // The options type is written with its full namespace because only Microsoft.ML is
        // imported.
        var options = new Microsoft.ML.Trainers.SdcaLogisticRegressionBinaryTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters),
            L2Regularization = l2Reg,
            L1Regularization = l1Reg,
            MaximumNumberOfIterations = maxIterations
        };

        return mlContext.BinaryClassification.Trainers.SdcaLogisticRegression(options);
    }
}
