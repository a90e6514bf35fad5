/*
 * Describes two TorchSharp multilayer-perceptron trainers, one for binary classification and one
 * for regression. They share the same five tunable hyperparameters and differ only in identity
 * texts, task and batch-size settings. Each definition turns its hyperparameter list into default
 * values and a search space, and lets a caller replace the epoch values of that space. It builds a
 * TorchSharpEstimator from the caller's parameters laid over the defaults. Both keep the device
 * provider given at construction and pass it to every estimator they create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Trainers.TorchSharp;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;

namespace GalreMex.Trainers.TorchSharp.Definitions;

/// <summary>
/// MLP (Multi-Layer Perceptron) - 二値分類
/// </summary>
public class MlpBinaryDefinition(ITorchDeviceProvider deviceProvider) : ITrainerDefinition
{
    /// <summary>
    /// The primary-constructor argument is checked when the definition is built. A null provider
    /// throws ArgumentNullException there rather than when a trainer is created.
    /// </summary>
    private readonly ITorchDeviceProvider _deviceProvider = deviceProvider
        ?? throw new ArgumentNullException(nameof(deviceProvider));
    
    /// <summary>
    /// Only this Id, the display texts, SupportedTask, the BatchSize entry and the task passed to
    /// the estimator set this definition apart from the regression one.
    /// </summary>
    public string Id => "torchsharp-mlp-binary";
    public string DisplayName => "MLP (TorchSharp)";
    public string Description => "TorchSharpによる多層パーセプトロン。ニューラルネットワークベースの二値分類器。";
    public TaskType SupportedTask => TaskType.BinaryClassification;
    public bool SupportsFeatureImportance => false;
    
    public bool IsTorchSharpBased => true;
    
    /// <summary>
    /// 反復回数パラメータ情報
    /// </summary>
    public string IterationParameterName => "Epochs";
    public string IterationParameterDisplayName => "エポック数";
    /// <summary>
    /// These values equal the Epochs hyperparameter's DefaultSearchValues. IterationParameterName
    /// names that same parameter, so the two are tied by the string "Epochs".
    /// </summary>
    public int[] DefaultIterationSearchValues => [30, 50, 100];
    
    /// <summary>
    /// モデル内早期停止設定
    /// TorchSharpはモデル内で早期停止を実装しているため、外部早期停止は不要
    /// </summary>
    public bool SupportsModelLevelEarlyStopping => true;
    public int? EarlyStoppingIterationValue => 200;

    /// <summary>
    /// The getter builds a new list of new definitions on every access, so changing a returned
    /// entry does not affect later calls. Names must stay distinct, since the ToDictionary calls
    /// below throw on duplicates.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters
    {
        get
        {
            return
            [
                new HyperparameterDefinition
                {
                    Name = "LearningRate",
                    DisplayName = "学習率",
                    Description = "Adamオプティマイザの学習率",
                    ParameterType = HyperparameterType.Float,
                    DefaultValue = 0.001,
                    MinValue = 0.00001,
                    MaxValue = 0.1,
                    DefaultSearchValues = [0.0001, 0.001, 0.01]
                },
                new HyperparameterDefinition
                {
                    Name = "Epochs",
                    DisplayName = "エポック数",
                    Description = "学習のエポック数",
                    ParameterType = HyperparameterType.Integer,
                    DefaultValue = 50,
                    MinValue = 10,
                    MaxValue = 500,
                    DefaultSearchValues = [30, 50, 100]
                },
                new HyperparameterDefinition
                {
                    Name = "BatchSize",
                    DisplayName = "バッチサイズ",
                    Description = "ミニバッチのサイズ（TensorCore使用時は128以上推奨）",
                    ParameterType = HyperparameterType.Integer,
                    DefaultValue = 256,
                    MinValue = 16,
                    MaxValue = 1024,
                    DefaultSearchValues = [128, 256, 512]
                },
                new HyperparameterDefinition
                {
                    Name = "DropoutRate",
                    DisplayName = "ドロップアウト率",
                    Description = "過学習防止のためのドロップアウト率",
                    ParameterType = HyperparameterType.Float,
                    DefaultValue = 0.2,
                    MinValue = 0.0,
                    MaxValue = 0.5,
                    DefaultSearchValues = [0.1, 0.2, 0.3]
                },
                new HyperparameterDefinition
                {
                    Name = "WeightDecay",
                    DisplayName = "重み減衰",
                    Description = "L2正則化の係数",
                    ParameterType = HyperparameterType.Float,
                    DefaultValue = 0.0001,
                    MinValue = 0.0,
                    MaxValue = 0.01,
                    DefaultSearchValues = [0.00001, 0.0001, 0.001]
                }
            ];
        }
    }

    public Dictionary<string, object> GetDefaultParameters()
    {
        // Each hyperparameter name maps to its boxed default, for example LearningRate to 0.001
        // and Epochs to 50.
        var defaults = Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
        
        // ネットワーク構造のデフォルト（入力特徴量数に依存するため文字列で指定）
        defaults["HiddenSizes"] = "128,64,32"; // 3層のデフォルト構造
        // HiddenSizes and Activation are not in Hyperparameters, so they appear among the defaults
        // but never in the search space.
        defaults["Activation"] = "ReLU";
        
        return defaults;
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        // Only entries with non-null DefaultSearchValues are kept. Here all five have them, giving
        // five keys, such as BatchSize mapped to 128, 256 and 512.
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }
    
    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var searchSpace = GetDefaultSearchSpace();
        
        // IterationParameterName is always "Epochs" here, so only customIterationValues decides.
        // Null or empty keeps the default 30, 50, 100. An input of [20, 40] replaces the Epochs
        // entry with boxed 20 and 40 and leaves the other keys unchanged.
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
        // Starting from the defaults means any key the caller omits still reaches the estimator.
        // Caller values overwrite defaults key by key, and keys the defaults lack are passed
        // through as well.
        var mergedParams = GetDefaultParameters();
        foreach (var kvp in parameters)
        {
            mergedParams[kvp.Key] = kvp.Value;
        }
        
        // The estimator type is the same in both definitions; here the task argument is fixed to
        // BinaryClassification whatever the parameters say.
        return new TorchSharpEstimator(_deviceProvider, mergedParams, labelColumnName, featureColumnName, TaskType.BinaryClassification);
    }
}

/// <summary>
/// MLP (Multi-Layer Perceptron) - 回帰
/// </summary>
public class MlpRegressionDefinition(ITorchDeviceProvider deviceProvider) : ITrainerDefinition
{
    /// <summary>
    /// As in the binary definition, a null provider throws ArgumentNullException at construction.
    /// </summary>
    private readonly ITorchDeviceProvider _deviceProvider = deviceProvider
        ?? throw new ArgumentNullException(nameof(deviceProvider));
    
    /// <summary>
    /// This class repeats the binary definition rather than sharing code with it. An edit to a
    /// shared setting in one class is not picked up by the other.
    /// </summary>
    public string Id => "torchsharp-mlp-regression";
    public string DisplayName => "MLP 回帰 (TorchSharp)";
    public string Description => "TorchSharpによる多層パーセプトロン。ニューラルネットワークベースの回帰モデル。";
    public TaskType SupportedTask => TaskType.Regression;
    public bool SupportsFeatureImportance => false;
    
    public bool IsTorchSharpBased => true;
    
    /// <summary>
    /// 反復回数パラメータ情報
    /// </summary>
    public string IterationParameterName => "Epochs";
    public string IterationParameterDisplayName => "エポック数";
    public int[] DefaultIterationSearchValues => [30, 50, 100];
    
    /// <summary>
    /// モデル内早期停止設定
    /// TorchSharpはモデル内で早期停止を実装しているため、外部早期停止は不要
    /// </summary>
    public bool SupportsModelLevelEarlyStopping => true;
    public int? EarlyStoppingIterationValue => 200;

    /// <summary>
    /// The BatchSize entry here defaults to 64 within 16 to 512 and searches 32, 64 and 128. The
    /// binary definition instead defaults to 256 within 16 to 1024; the other four entries match
    /// it.
    /// </summary>
    public IReadOnlyList<HyperparameterDefinition> Hyperparameters
    {
        get
        {
            return
            [
                new HyperparameterDefinition
                {
                    Name = "LearningRate",
                    DisplayName = "学習率",
                    Description = "Adamオプティマイザの学習率",
                    ParameterType = HyperparameterType.Float,
                    DefaultValue = 0.001,
                    MinValue = 0.00001,
                    MaxValue = 0.1,
                    DefaultSearchValues = [0.0001, 0.001, 0.01]
                },
                new HyperparameterDefinition
                {
                    Name = "Epochs",
                    DisplayName = "エポック数",
                    Description = "学習のエポック数",
                    ParameterType = HyperparameterType.Integer,
                    DefaultValue = 50,
                    MinValue = 10,
                    MaxValue = 500,
                    DefaultSearchValues = [30, 50, 100]
                },
                new HyperparameterDefinition
                {
                    Name = "BatchSize",
                    DisplayName = "バッチサイズ",
                    Description = "ミニバッチのサイズ",
                    ParameterType = HyperparameterType.Integer,
                    DefaultValue = 64,
                    MinValue = 16,
                    MaxValue = 512,
                    DefaultSearchValues = [32, 64, 128]
                },
                new HyperparameterDefinition
                {
                    Name = "DropoutRate",
                    DisplayName = "ドロップアウト率",
                    Description = "過学習防止のためのドロップアウト率",
                    ParameterType = HyperparameterType.Float,
                    DefaultValue = 0.2,
                    MinValue = 0.0,
                    MaxValue = 0.5,
                    DefaultSearchValues = [0.1, 0.2, 0.3]
                },
                new HyperparameterDefinition
                {
                    Name = "WeightDecay",
                    DisplayName = "重み減衰",
                    Description = "L2正則化の係数",
                    ParameterType = HyperparameterType.Float,
                    DefaultValue = 0.0001,
                    MinValue = 0.0,
                    MaxValue = 0.01,
                    DefaultSearchValues = [0.00001, 0.0001, 0.001]
                }
            ];
        }
    }

    public Dictionary<string, object> GetDefaultParameters()
    {
        // Yields the same six keys as the binary definition, with only BatchSize differing in
        // value.
        var defaults = Hyperparameters.ToDictionary(h => h.Name, h => h.DefaultValue);
        
        // ネットワーク構造のデフォルト
        defaults["HiddenSizes"] = "128,64,32"; // 3層のデフォルト構造
        defaults["Activation"] = "ReLU";
        
        return defaults;
    }

    public Dictionary<string, object[]> GetDefaultSearchSpace()
    {
        return Hyperparameters
            .Where(h => h.DefaultSearchValues != null)
            .ToDictionary(h => h.Name, h => h.DefaultSearchValues!);
    }
    
    public Dictionary<string, object[]> GetSearchSpaceWithIterations(int[] customIterationValues)
    {
        var searchSpace = GetDefaultSearchSpace();
        
        // Null or empty customIterationValues leaves Epochs at 30, 50, 100; otherwise they replace
        // that one entry.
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
        // Caller values override defaults key by key, and unknown keys are added, as in the binary
        // definition.
        var mergedParams = GetDefaultParameters();
        foreach (var kvp in parameters)
        {
            mergedParams[kvp.Key] = kvp.Value;
        }
        
        // The estimator type is the same as in the binary definition; only the task argument
        // differs.
        return new TorchSharpEstimator(_deviceProvider, mergedParams, labelColumnName, featureColumnName, TaskType.Regression);
    }
}
