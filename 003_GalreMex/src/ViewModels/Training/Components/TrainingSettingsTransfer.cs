/*
 * Converts between the wizard's eight settings managers and the persisted TrainingSetupSettings.
 * Capture reads every manager into a new settings object, and callers may substitute the target,
 * trainer, parallelism or transformations. Apply writes a settings object back into the managers.
 * It maps stored metric and strategy ids to list items and clamps thread values to the current
 * machine.
 */
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 学習設定の保存形式と画面状態を変換します。
/// 保存済みファイルの互換性を維持するため、JSONキーや型はこの境界の外へ出しません。
/// </summary>
public sealed class TrainingSettingsTransfer
{
    private readonly IDatasetSplitSettingsManager _split;
    private readonly ITrainingRunSettingsManager _run;
    private readonly ITargetSelectionManager _target;
    private readonly ITrainerSelectionManager _trainer;
    private readonly IEarlyStoppingSettingsManager _early;
    private readonly ITuningMetricSettingsManager _metric;
    private readonly IGpuDeviceSettingsManager _gpu;
    private readonly ITransformationSettingsManager _transformations;

    public TrainingSettingsTransfer(
        IDatasetSplitSettingsManager split,
        ITrainingRunSettingsManager run,
        ITargetSelectionManager target,
        ITrainerSelectionManager trainer,
        IEarlyStoppingSettingsManager early,
        ITuningMetricSettingsManager metric,
        IGpuDeviceSettingsManager gpu,
        ITransformationSettingsManager transformations)
    {
        _split = split;
        _run = run;
        _target = target;
        _trainer = trainer;
        _early = early;
        _metric = metric;
        _gpu = gpu;
        _transformations = transformations;
    }

    /// <summary>現在の画面状態を保存用設定へ写します。</summary>
    /// <remarks>
    /// トレーナー切替では、保存済み設定を読み込む前に退避した変換情報を与えます。
    /// 呼出元の状態を動かさない1時的な値として扱い、画面状態の読込は <see cref="Apply"/> の責務です。
    /// </remarks>
    public TrainingSetupSettings Capture(
        Dictionary<string, TransformationConfig>? transformationSnapshot = null,
        TargetType? targetOverride = null,
        string? trainerOverride = null,
        int? parallelismOverride = null)
    {
        // The overrides let a caller describe a state that is not on screen yet, such as a trainer
        // about to be selected, without changing any manager. TrainerThreadCount is stored as null
        // when the thread limit is off, and Apply restores the toggle from HasValue. With no
        // metric selected, Auto is saved. The value returned is the result of Copy() on the object
        // built here.
        return new TrainingSetupSettings
        {
            TargetType = targetOverride ?? _target.SelectedTargetType.TargetType,
            TrainerId = trainerOverride ?? _trainer.SelectedTrainer.Definition.Id,
            TrainRatio = _split.TrainRatio,
            ValidationRatio = _split.ValidationRatio,
            UseTimeSeriesSplit = _split.UseTimeSeriesSplit,
            RandomSeed = _split.RandomSeed,
            TrainingSeed = _run.TrainingSeed,
            EnableAutoTuning = _run.EnableAutoTuning,
            EnableFeatureImportance = _run.EnableFeatureImportance,
            UseUnbalancedClassHandling = _target.UseUnbalancedClassHandling,
            UseMaxTrials = _run.UseMaxTrials,
            MaxTrials = _run.MaxTrials,
            UseMaxTime = _run.UseMaxTime,
            MaxTimeMinutes = _run.MaxTimeMinutes,
            UseStoppingLimits = _run.UseStoppingLimits,
            UseEarlyStopping = _early.UseEarlyStopping,
            Patience = _early.Patience,
            MinDelta = _early.MinDelta,
            UseCustomIterations = _trainer.UseCustomIterations,
            CustomIterationsText = _trainer.CustomIterationsText,
            UseGpu = _gpu.UseGpu,
            UseMixedPrecision = _gpu.UseMixedPrecision,
            Parallelism = parallelismOverride ?? _gpu.Parallelism,
            TrainerThreadCount = _gpu.UseTrainerThreadLimit ? _gpu.TrainerThreadCount : null,
            MetricType = _metric.SelectedTuningMetric?.Type ?? TuningMetricType.Auto,
            BettingStrategyId = _metric.SelectedBettingStrategy?.StrategyId,
            Transformations = transformationSnapshot ?? _transformations.GetTransformationsDictionary(),
        }.Copy();
    }

    /// <summary>保存済み設定を画面状態へ戻します。</summary>
    public void Apply(TrainingSetupSettings s)
    {
        _run.EnableAutoTuning = s.EnableAutoTuning;
        _split.TrainRatio = s.TrainRatio;
        _split.ValidationRatio = s.ValidationRatio;
        _split.UseTimeSeriesSplit = s.UseTimeSeriesSplit;
        _split.RandomSeed = s.RandomSeed;
        _run.TrainingSeed = s.TrainingSeed;
        _run.EnableFeatureImportance = s.EnableFeatureImportance;
        _run.UseMaxTrials = s.UseMaxTrials;
        _run.MaxTrials = s.MaxTrials;
        _run.UseMaxTime = s.UseMaxTime;
        _run.MaxTimeMinutes = s.MaxTimeMinutes;
        // The stopping-limit flag is taken from ResolveUseStoppingLimits() on the settings, not
        // read straight from the stored UseStoppingLimits.
        _run.UseStoppingLimits = s.ResolveUseStoppingLimits();
        _target.UseUnbalancedClassHandling = s.UseUnbalancedClassHandling;
        _early.UseEarlyStopping = s.UseEarlyStopping;
        _early.Patience = s.Patience;
        _early.MinDelta = s.MinDelta;
        _trainer.UseCustomIterations = s.UseCustomIterations;
        _trainer.CustomIterationsText = s.CustomIterationsText;
        // First throws if no entry matches the stored MetricType, so every metric value that can
        // be saved needs an item in TuningMetricTypes. The strategy lookup uses FirstOrDefault, so
        // an id with no match leaves SelectedBettingStrategy null.
        _metric.SelectedTuningMetric = _metric.TuningMetricTypes.First(x => x.Type == s.MetricType);
        _metric.SelectedBettingStrategy = _metric.AvailableBettingStrategies.FirstOrDefault(x => x.StrategyId == s.BettingStrategyId);

        // Only the columns currently listed are updated. Saved entries for columns that are not
        // listed are ignored, and listed columns with no saved entry keep their present settings.
        // The unique value count comes from the current column item, not from the file.
        foreach (var t in _transformations.FeatureTransformations)
        {
            if (s.Transformations.TryGetValue(t.Name, out var c))
            {
                t.InitializeFromConfig(
                    c.Type,
                    c.MinCategoryFrequency,
                    c.MaxCategories,
                    c.CoverageRatio,
                    t.UniqueValueCount,
                    c.NumberOfBits,
                    c.BinCount,
                    c.MissingValueStrategy,
                    false);
            }
        }

        // GPU stays on only if it was saved on and CUDA is available now. Settings saved on a GPU
        // machine therefore open with GPU off on a machine without CUDA.
        _gpu.UseGpu = s.UseGpu && _gpu.IsCudaAvailable;
        _gpu.UseMixedPrecision = s.UseMixedPrecision;
        // The count is clamped to 1..core count, and the upper bound is at least 1. A saved 16 on
        // 8 cores becomes 8. A null saved count becomes 1, with the limit switch turned off on the
        // next line.
        _gpu.TrainerThreadCount = Math.Clamp(s.TrainerThreadCount ?? 1, 1, Math.Max(1, _gpu.CpuCoreCount));
        _gpu.UseTrainerThreadLimit = s.TrainerThreadCount.HasValue;
        // Parallelism gets the same clamp: a saved 0 becomes 1, and a saved 32 on 8 cores becomes
        // 8.
        _gpu.Parallelism = Math.Clamp(s.Parallelism, 1, Math.Max(1, _gpu.CpuCoreCount));
    }
}
