/*
 * Describes ML.NET's SDCA linear regression trainer to the training framework: fixed metadata,
 * three tunable hyperparameters with defaults, ranges and search candidates, and a factory for the
 * estimator. The default parameter set and the search space are both derived from the
 * Hyperparameters list. The iteration setting can be swapped into that search space by name.
 * CreateTrainer reads the same names from a parameter dictionary, falling back to the list's
 * default values when a key is absent.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// SDCARegression（Stochastic Dual Coordinate Ascent）trainer definition
/// 確率的双対座標上昇法による線形回帰
/// </summary>
public class SdcaRegressionDefinition : ITrainerDefinition
{
    public string Id => "sdca-regression";
    public string DisplayName => "SDCA（線形回帰）";
    public string Description => "確率的双対座標上昇法。線形モデル、大規模スパースデータ向け。";
    public TaskType SupportedTask => TaskType.Regression;
    public bool SupportsFeatureImportance => false;
    public bool IsTorchSharpBased => false;

    /// <summary>
    /// Must equal the Name of an entry in Hyperparameters, so GetSearchSpaceWithIterations
    /// overwrites that key instead of adding a second, unrelated one.
    /// </summary>
    public string IterationParameterName => "MaximumNumberOfIterations";
    public string IterationParameterDisplayName => "最大反復回数";
    public int[] DefaultIterationSearchValues => new[] { 50, 100, 200, 500 };
    public bool SupportsModelLevelEarlyStopping => false;
    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// Expression-bodied, so each access builds a fresh list; callers that modify it don't affect
    /// later reads.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters => new List<HyperparameterDefinition>
    {
        new HyperparameterDefinition
        {
            Name = "L2Regularization",
            DisplayName = "L2正則化",
            Description = "過学習を防ぐためのL2正則化パラメータ",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.001,
            MinValue = 0.00001,
            MaxValue = 1.0,
            DefaultSearchValues = new object[] { 0.0001, 0.001, 0.01 }
        },
        new HyperparameterDefinition
        {
            Name = "L1Regularization",
            DisplayName = "L1正則化",
            Description = "スパース性を促進するL1正則化パラメータ",
            ParameterType = HyperparameterType.Float,
            DefaultValue = 0.0,
            MinValue = 0.0,
            MaxValue = 1.0,
            DefaultSearchValues = new object[] { 0.0, 0.0001, 0.001 }
        },
        new HyperparameterDefinition
        {
            Name = "MaximumNumberOfIterations",
            DisplayName = "最大反復回数",
            Description = "最適化の最大反復回数",
            ParameterType = HyperparameterType.Integer,
            DefaultValue = 100,
            MinValue = 10,
            MaxValue = 1000,
            DefaultSearchValues = new object[] { 50, 100, 200 }
        }
    };

    public Dictionary<string, object> GetDefaultParameters()
    {
        // Yields L2Regularization=0.001, L1Regularization=0.0 and MaximumNumberOfIterations=100;
        // ToDictionary would throw if two entries shared a Name.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // All three entries define search values here, so all three keys appear.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }

    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var searchSpace = GetDefaultSearchSpace();
        // A null or empty array leaves the defaults; for example, [300, 600] replaces {50, 100,
        // 200}.
        if (IterationParameterName != null && customIterationValues != null && customIterationValues.Length > 0)
        {
            // Cast boxes each int so the array matches the object[] value type of the dictionary.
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
        var options = new SdcaRegressionTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters),
            L2Regularization = Convert.ToSingle(parameters.GetValueOrDefault("L2Regularization", 0.001)),
            L1Regularization = Convert.ToSingle(parameters.GetValueOrDefault("L1Regularization", 0.0)),
            MaximumNumberOfIterations = Convert.ToInt32(parameters.GetValueOrDefault("MaximumNumberOfIterations", 100))
        };

        // Returns an untrained estimator; training happens only when Fit is called on it.
        return mlContext.Regression.Trainers.Sdca(options);
    }
}
