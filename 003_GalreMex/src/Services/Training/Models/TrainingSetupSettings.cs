/*
 * Holds a training setup as flat options saved to and restored from JSON with Newtonsoft.Json,
 * with Version defaulting to 1. ResolveUseStoppingLimits supplies a value when UseStoppingLimits
 * is absent. Copy makes an independent copy by serializing and deserializing.
 */
using Newtonsoft.Json;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// JSONへ保存・復元するトレーニングセットアップの表現。
/// </summary>
public sealed class TrainingSetupSettings
{
    public int Version { get; set; } = 1;
    public string TrainerId { get; set; } = string.Empty;
    public TargetType TargetType { get; set; }
    public float TrainRatio { get; set; }
    public float ValidationRatio { get; set; }
    public bool UseTimeSeriesSplit { get; set; }
    public int RandomSeed { get; set; }
    public int TrainingSeed { get; set; }
    public bool EnableAutoTuning { get; set; }
    public bool EnableFeatureImportance { get; set; }
    public bool UseUnbalancedClassHandling { get; set; }
    public bool UseMaxTrials { get; set; }
    public int MaxTrials { get; set; }
    public bool UseMaxTime { get; set; }
    public int MaxTimeMinutes { get; set; }
    /// <summary>
    /// Nullable so settings saved without this flag can be told apart from an explicit false. For
    /// example, with the flag null, UseManualStopOnly false and UseMaxTrials true,
    /// ResolveUseStoppingLimits returns true.
    /// </summary>
    public bool? UseStoppingLimits { get; set; }
    public bool UseManualStopOnly { get; set; }
    public bool UseEarlyStopping { get; set; }
    public int Patience { get; set; }
    public double MinDelta { get; set; }
    public bool UseCustomIterations { get; set; }
    public string CustomIterationsText { get; set; } = string.Empty;
    public bool UseGpu { get; set; }
    public bool UseMixedPrecision { get; set; }
    public int Parallelism { get; set; }
    public int? TrainerThreadCount { get; set; }
    public TuningMetricType MetricType { get; set; }
    public string? BettingStrategyId { get; set; }
    public Dictionary<string, ModelConfig.Models.TransformationConfig> Transformations { get; set; } = [];

    /// <summary>明示フラグがない旧設定では、手動停止・上限設定から停止上限の使用有無を判定する。</summary>
    public bool ResolveUseStoppingLimits()
        => UseStoppingLimits ?? (!UseManualStopOnly && (UseMaxTrials || UseMaxTime));

    public TrainingSetupSettings Copy()
#pragma warning disable CS8603
        => JsonConvert.DeserializeObject<TrainingSetupSettings>(
            JsonConvert.SerializeObject(this))!;
#pragma warning restore CS8603
}
