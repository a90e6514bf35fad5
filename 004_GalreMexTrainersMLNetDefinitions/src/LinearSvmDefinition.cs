/*
 * Declares a linear SVM binary-classification trainer with two hyperparameters and builds the
 * ML.NET estimator from a name-to-value dictionary. GetDefaultParameters and GetDefaultSearchSpace
 * project the Hyperparameters list by name, and GetSearchSpaceWithIterations can swap in
 * caller-chosen iteration counts. CreateTrainer reads the values back under the same names.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// Describes the linear SVM binary classifier. Lambda is declared and searched, and CreateTrainer
/// reads Lambda and NumberOfIterations.
/// </summary>
public class LinearSvmDefinition : ITrainerDefinition
{
    public string Id => "linearsvm-binary";
    public string DisplayName => "Linear SVM";
    public string Description => "線形サポートベクターマシン。線形分離可能なデータ向け。";
    public TaskType SupportedTask => TaskType.BinaryClassification;
    public bool SupportsFeatureImportance => false;
    public bool IsTorchSharpBased => false;
    public string? IterationParameterName => "NumberOfIterations";
    public string IterationParameterDisplayName => "反復回数";
    public int[] DefaultIterationSearchValues => [50, 100, 200, 500];
    public bool SupportsModelLevelEarlyStopping => false;
    public int? EarlyStoppingIterationValue => 500;

    /// <summary>
    /// A new list is built on each access. Lambda and NumberOfIterations are the keys that every
    /// method in the class relies on.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters =>
    [
        new() { Name = "Lambda", DisplayName = "正則化パラメータ", Description = "正則化の強さ（大きいほど正則化が強い）", ParameterType = HyperparameterType.Float, DefaultValue = 0.001, MinValue = 0.00001, MaxValue = 1.0, DefaultSearchValues = [0.0001, 0.001, 0.01] },
        new() { Name = "NumberOfIterations", DisplayName = "反復回数", Description = "学習の反復回数", ParameterType = HyperparameterType.Integer, DefaultValue = 100, MinValue = 10, MaxValue = 1000, DefaultSearchValues = [50, 100, 200] }
    ];

    public Dictionary<string, object> GetDefaultParameters() =>
        Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);

    public Dictionary<string, object[]> GetDefaultSearchSpace() =>
        Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);

    /// <summary>
    /// The search space starts from GetDefaultSearchSpace, not from DefaultIterationSearchValues,
    /// so without custom values NumberOfIterations searches [50, 100, 200]. A non-empty array such
    /// as [400] replaces that entry and leaves Lambda's grid untouched.
    /// </summary>
    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var searchSpace = GetDefaultSearchSpace();
        if (IterationParameterName != null && customIterationValues is { Length: > 0 })
        {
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
        // Convert.ToInt32 rounds a fractional value to the nearest integer, with halves going to
        // the even neighbour, so 100.5 becomes 100.
        var numberOfIterations = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfIterations", 100));
        // Lambda is narrowed to float, so the default 0.001 becomes the nearest single-precision
        // value. A missing key falls back to the same value the hyperparameter declares.
        var lambda = Convert.ToSingle(parameters.GetValueOrDefault("Lambda", 0.001));

        // Only the label, feature, lambda and iteration settings are passed, so the thread count from
        // TrainerThreadSettings does not apply here.
        return mlContext.BinaryClassification.Trainers.LinearSvm(new LinearSvmTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            NumberOfIterations = numberOfIterations,
            Lambda = lambda
        });
    }
}
