/*
 * Describes the LightGBM ranking trainer, which learns relative order among rows that share a
 * group id. It uses the same pattern as the other definitions: Hyperparameters is the single list
 * from which the default parameters and search grid are derived, and GetSearchSpaceWithIterations
 * may replace the NumberOfIterations grid. CreateTrainer converts the caller's dictionary into
 * options with literal fallbacks. It also fixes two ranking-specific settings, a linear gain table
 * sized by MaxLabelCount and a group column always named GroupId. Input data must therefore carry
 * that column and labels no higher than 17.
 */
using Microsoft.ML;
using Microsoft.ML.Trainers.LightGbm;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Trainers.MLNet.Definitions;

/// <summary>
/// LightGBM Ranking学習器の定義
/// </summary>
public class LightGbmRankingDefinition : ITrainerDefinition
{
    /// <summary>
    /// CustomGainsの配列サイズ（ラベル値0~17に対応）
    /// </summary>
    private const int MaxLabelCount = 18;

    /// <inheritdoc/>
    public string Id => "lightgbm-ranking";

    /// <inheritdoc/>
    public string DisplayName => "LightGBM Ranking";

    /// <inheritdoc/>
    public string Description => "レース内の相対順位を学習。Softmax変換で確率合計100%を実現。";

    /// <inheritdoc/>
    public TaskType SupportedTask => TaskType.Ranking;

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
            // The defaults here (0.1, 31, 100, 20) are duplicated as fallbacks in CreateTrainer
            // and must change together. The Min and Max bounds are not enforced in this class.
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
        // A new list and dictionary are produced on each call, and the dictionary is keyed by
        // Name. A repeated Name would throw in ToDictionary.
        return Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
    }

    /// <inheritdoc/>
    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Null grids are filtered out, and with the four entries here the result has four keys.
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
        // With null or empty input, NumberOfIterations keeps [50, 100, 200] rather than
        // DefaultIterationSearchValues.
        if (IterationParameterName != null && customIterationValues != null && customIterationValues.Length > 0)
        {
            // The caller's values replace the grid rather than extending it. For example, [300]
            // searches only 300 iterations while the other three grids stay as they are.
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
        // ラベル値をそのままgain値として使用
        var customGains = new int[MaxLabelCount];
        // Entry i is the gain for label i. A row labeled 4 weighs 4, twice a row labeled 2, and
        // label 0 adds no gain. The table covers only labels 0 to 17.
        for (int i = 0; i < MaxLabelCount; i++)
        {
            customGains[i] = i;
        }

        // RowGroupColumnName is hard-coded, unlike the label and feature names, so the data must
        // carry a GroupId column whatever names the caller passes. Numeric values go through
        // Convert, where 20.0 becomes 20 and an unparsable string throws.
        var options = new LightGbmRankingTrainer.Options
        {
            LabelColumnName = labelColumnName,
            FeatureColumnName = featureColumnName,
            RowGroupColumnName = "GroupId",
            LearningRate = Convert.ToDouble(parameters.GetValueOrDefault("LearningRate", 0.1)),
            NumberOfLeaves = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfLeaves", 31)),
            NumberOfIterations = Convert.ToInt32(parameters.GetValueOrDefault("NumberOfIterations", 100)),
            MinimumExampleCountPerLeaf = Convert.ToInt32(parameters.GetValueOrDefault("MinimumExampleCountPerLeaf", 20)),
            CustomGains = customGains,
            NumberOfThreads = TrainerThreadSettings.GetThreadCount(parameters)
        };

        // The returned estimator is not yet fitted. Rows are grouped by GroupId only when the
        // caller fits it on data.
        return mlContext.Ranking.Trainers.LightGbm(options);
    }
}
