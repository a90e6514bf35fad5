/*
 * Runs one training job: an optional hyperparameter search through the injected tuner, then a
 * final fit with the chosen parameters, then a scan of the final model's predictions for NaN or
 * infinity. ExecuteAsync starts a fresh search, and ResumeAsync continues a saved TuningSession,
 * which only a GridSearchTuner can do. Both write per-job settings into the shared tuner while
 * holding a one-slot semaphore, and they read its resolved parallelism while still holding it.
 * Both then build the final parameter set, pass the progress, cancellation, seed and
 * early-stopping settings to configurable estimators, and fit on the thread pool. Progress is
 * mapped onto an overall scale: 20–70% for tuning and 70–85% for the final fit.
 */
using System;
using Microsoft.ML.Data;
using GalreMex.Services.Training.Memory;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Evaluation;
using GalreMex.Services.Training.Execution.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Tuning;
using Serilog;

namespace GalreMex.Services.Training.Execution;

/// <summary>
/// 学習実行サービスの実装
/// ハイパーパラメータチューニングと最終モデル学習を実行
/// </summary>
public class TrainingExecutionService : ITrainingExecutionService, IEffectiveParallelismSource
{
    /// <summary>
    /// The tuner is the same instance for every call. That is why each run overwrites all the
    /// GridSearchTuner properties it relies on before tuning.
    /// </summary>
    private readonly IHyperparameterTuner _tuner;
    /// <summary>
    /// This factory is optional. When it is null, the grid tuner's TuningMetric is always cleared
    /// to null.
    /// </summary>
    private readonly ITuningMetricFactory? _metricFactory;

    /// <inheritdoc/>
    public event Action<int>? EffectiveParallelismResolved;

    // チューナーは MaxDegreeOfParallelism 等の状態を持つ共有シングルトンのため、
    // チューニング実行〜有効並列数の取得を直列化して並走ジョブ間の競合を防ぐ
    private readonly SemaphoreSlim _tunerExecutionMutex = new(1, 1);

    /// <summary>
    /// When the tuner is a GridSearchTuner, its own parallelism notifications are forwarded through
    /// OnEffectiveParallelismResolved, which clamps them to at least 1.
    /// </summary>
    public TrainingExecutionService(IHyperparameterTuner tuner, ITuningMetricFactory? metricFactory = null)
    {
        _tuner = tuner;
        _metricFactory = metricFactory;

        if (_tuner is GridSearchTuner gridTuner)
        {
            gridTuner.EffectiveParallelismResolved += OnEffectiveParallelismResolved;
        }
    }

    /// <inheritdoc/>
    public async Task<TrainingExecutionResult> ExecuteAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView? validationData,
        HyperparameterSearchConfig tuningConfig,
        TransformationStats transformationStats,
        string labelColumnName,
        string featureColumnName,
        int maxDegreeOfParallelism,
        int? seed,
        string oaiDataPath,
        Dictionary<string, TransformationConfig> transformationSnapshot,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // TrainerThreadCount はトレーナー設定として尊重する（並列度とは独立した軸）
        TrainerThreadSettings.Validate(tuningConfig.TrainerThreadCount);

        // These values are filled in by one of the two branches below. Parallelism stays 1 when no
        // tuning runs.
        Dictionary<string, object> bestParameters;
        TuningResult? tuningResult = null;
        int effectiveParallelism = 1;

        // Tuning needs both the flag and a non-empty search space. Otherwise the trainer's default
        // parameters go straight to the final fit.
        if (tuningConfig.EnableTuning && tuningConfig.SearchSpace.Count > 0)
        {
            // 3.1 ハイパーパラメータチューニング
            ReportProgress(progress, TrainingPhase.Tuning, 0, "ハイパーパラメータチューニング開始...");

            // The adapter is null when the caller supplied no progress sink, so the tuner then
            // gets no progress callback.
            var tuningProgress = CreateTuningProgressAdapter(progress);

            // チューナー（共有シングルトン）の MaxDegreeOfParallelism 等の状態依存の
            // チューニング実行〜有効並列数の取得を直列化する
            await _tunerExecutionMutex.WaitAsync(cancellationToken);
            // The semaphore is awaited before the try block. If the wait is cancelled, the slot
            // was never taken and Release is not called.
            try
            {
                // GridSearchTunerの場合、並列数を設定
                if (_tuner is GridSearchTuner gridTuner)
                {
                    // Every property is assigned on every run, so values left by an earlier job on
                    // the shared tuner do not carry over.
                    gridTuner.MaxDegreeOfParallelism = maxDegreeOfParallelism;
                    gridTuner.TrainerThreadCount = tuningConfig.TrainerThreadCount;
                    gridTuner.TransformationStats = transformationStats;
                    gridTuner.OaiDataPath = oaiDataPath;
                    gridTuner.TransformationSnapshot =
                        TransformationConfigSnapshot.Create(transformationSnapshot);
                    // These two values shape the tuning trials. The same settings are copied into
                    // finalParameters further down, so the final fit matches them.
                    gridTuner.UseUnbalancedClassHandling = tuningConfig.UseUnbalancedClassHandling;
                    gridTuner.PositiveClassRatio = tuningConfig.PositiveClassRatio;
                    if (tuningConfig.UseUnbalancedClassHandling)
                    {
                        Log.Information("[TrainingExecutionService] クラス不均衡対応有効 - 正例比率: {Ratio:P1}",
                            tuningConfig.PositiveClassRatio.GetValueOrDefault());
                    }

                    // MetricTypeからTuningMetricを構築
                    if (_metricFactory != null && tuningConfig.MetricType != TuningMetricType.Auto)
                    {
                        // The metric is built only when a factory exists and the type is not Auto.
                        // It depends on the trainer's task and the return-rate strategy settings.
                        gridTuner.TuningMetric = _metricFactory.Create(
                            tuningConfig.MetricType,
                            trainerDefinition.SupportedTask,
                            tuningConfig.ReturnRateStrategyId,
                            tuningConfig.ReturnRateUnitBet);
                        Log.Information("[TrainingExecutionService] TuningMetric設定: {MetricName}", gridTuner.TuningMetric.Name);
                    }
                    else
                    {
                        // Clearing the metric explicitly keeps a metric chosen by an earlier run
                        // from being reused.
                        gridTuner.TuningMetric = null;
                    }

                    Log.Information("[TrainingExecutionService] GridSearchTuner並列数設定: {Parallelism}", maxDegreeOfParallelism);
                }

                tuningResult = await _tuner.TuneAsync(
                    mlContext,
                    trainerDefinition,
                    trainData,
                    validationData,
                    tuningConfig,
                    labelColumnName,
                    featureColumnName,
                    tuningProgress,
                    cancellationToken);
                // The parallelism is read inside the lock, so it reflects this run's tuner
                // settings and not another job's.
                effectiveParallelism = GetEffectiveParallelism(trainerDefinition, maxDegreeOfParallelism);
            }
            finally
            {
                _tunerExecutionMutex.Release();
            }

            // This check runs after the lock is released. A failure message therefore never holds
            // up other jobs waiting for the tuner.
            ThrowIfNoUsableTuningResult(tuningResult, cancellationToken);

            bestParameters = tuningResult.BestParameters;
        }
        else
        {
            // チューニング無効時はデフォルトパラメータを使用
            bestParameters = trainerDefinition.GetDefaultParameters();
        }

        // With no tuning, or with a tuner other than GridSearchTuner, the event is raised here.
        // When a GridSearchTuner produced the result, the event is left to the handler subscribed
        // in the constructor, so this method does not raise it itself.
        if (tuningResult == null || !(_tuner is GridSearchTuner))
        {
            OnEffectiveParallelismResolved(effectiveParallelism);
        }

        // 3.2 最終モデル学習
        ReportProgress(progress, TrainingPhase.TrainingFinalModel, 0, "最終モデルを学習中...");

        // The parameters are copied so that the thread-count and class-balance keys are not
        // written into the tuning result's own BestParameters dictionary.
        var finalParameters = new Dictionary<string, object>(bestParameters);

        // The trainer thread count is applied whether or not tuning ran, because it is independent
        // of tuning parallelism.
        TrainerThreadSettings.Apply(finalParameters, tuningConfig.TrainerThreadCount);

        // クラス不均衡対応: 最終モデル学習にもtuningConfigの設定を伝播
        if (tuningConfig.UseUnbalancedClassHandling)
        {
            // These assignments overwrite any same-named keys that came from tuning or defaults.
            finalParameters["UseUnbalancedClassHandling"] = true;
            if (tuningConfig.PositiveClassRatio.HasValue)
            {
                finalParameters["PositiveClassRatio"] = tuningConfig.PositiveClassRatio.Value;
            }
        }

        // The estimator must be configured before Fit. Otherwise the progress sink, token, seed,
        // validation data and early stopping would not be seen during training.
        IEstimator<ITransformer> trainer = trainerDefinition.CreateTrainer(
            mlContext,
            finalParameters,
            labelColumnName,
            featureColumnName);

        // トレーナーがIConfigurableEstimatorを実装している場合、共通設定を一括で注入
        SetupTorchSharpProgress(trainer, progress, transformationStats, cancellationToken, seed, validationData, tuningConfig);

        // Fit is CPU-bound and runs on the thread pool. The token here only stops the task from
        // starting; stopping a fit already in progress relies on the token passed through
        // Configure.
        ITransformer model = await Task.Run(() =>
            SafeTrainingExecutor.FitSafely(trainer, trainData, trainerDefinition.Id), cancellationToken);

        // Validation data is preferred for the non-finite scan. When there is none, the model is
        // checked against the training data.
        await ThrowIfFinalModelPredictsNonFiniteAsync(model, validationData ?? trainData, cancellationToken);

        return new TrainingExecutionResult
        {
            Model = model,
            BestParameters = finalParameters,
            TuningResult = tuningResult,
            TransformationStats = transformationStats,
            EffectiveParallelism = effectiveParallelism
        };
    }

    /// <summary>
    /// チューニング結果が使える形で得られたかを検証する。
    /// 候補が 1 件も完了しなかった（全試行が失敗・キャンセル等）か、候補は走ったものの評価指標を
    /// 一件も返せなかった場合、採用できるパラメーターはない。このとき「デフォルトにフォールバック」
    /// のような誤誘導はせず、原因を添えた明確な失敗として扱う。
    /// </summary>
    private static void ThrowIfNoUsableTuningResult(TuningResult tuningResult, CancellationToken cancellationToken)
    {
        // Cancellation is checked first, so a cancelled run reports cancellation rather than a "no
        // usable result" error.
        cancellationToken.ThrowIfCancellationRequested();
        // Any non-empty BestParameters counts as usable. For example, a search where 3 of 10
        // trials failed still passes.
        if (tuningResult.BestParameters.Count > 0)
        {
            return;
        }

        // The stop reason, when present, is wrapped in full-width parentheses and appended to the
        // message.
        var stopReason = string.IsNullOrEmpty(tuningResult.StopReason) ? string.Empty : $"（{tuningResult.StopReason}）";
        // No completed trials is reported differently from trials that completed but never
        // produced a metric value.
        if (tuningResult.CompletedTrials == 0)
        {
            // 候補が 1 件も完了しなかった場合は失敗として扱う
            throw UserErrorGuidance.GuidedFailure(
                $"チューニングの試行が 1 回も完了しませんでした{stopReason}。" +
                "アプリの不具合の可能性があります。ログを添えてサポートへお問い合わせください。");
        }

        // The end-condition hint is added only when the search stopped early.
        var metric = string.IsNullOrEmpty(tuningResult.MetricName) ? string.Empty : $"（{tuningResult.MetricName}）";
        var endConditionHint = tuningResult.StoppedEarly
            ? "「5. チューニング」の終了条件を見直すか、"
            : string.Empty;
        throw UserErrorGuidance.GuidedFailure(
            $"チューニングの試行は完了しましたが、どの試行でも評価指標{metric}の値を計算できませんでした{stopReason}。" +
            "予測値が数値にならない（学習が発散した）か、検証データの目的変数がすべて同じ値になっている可能性があります。" +
            endConditionHint +
            "別のトレーナーを選ぶか、目的変数を確認してから、もう一度学習してください。");
    }

    /// <summary>
    /// 学習済みモデルが実データで非有限値（NaN / ∞）を返す場合に、実行は成功したように見せず
    /// 失敗として扱う（サイレント成功の防止）。検証データがあれば検証データ、無ければ
    /// 学習データが渡される。
    /// </summary>
    private static async Task ThrowIfFinalModelPredictsNonFiniteAsync(
        ITransformer model, IDataView data, CancellationToken cancellationToken)
    {
        // Transform and the row scan run on the thread pool. The result is false when there is no
        // float Score column, so such models always pass this check.
        var predictsNonFinite = await Task.Run(
            () => PredictionScoreChecks.ContainsNonFiniteScore(model.Transform(data)), cancellationToken);

        // Cancellation is checked before the result is used. A cancelled run is then reported as
        // cancelled, even if the scan found a non-finite score.
        cancellationToken.ThrowIfCancellationRequested();
        if (!predictsNonFinite)
        {
            return;
        }

        throw UserErrorGuidance.GuidedFailure(
            "最終モデルの予測値が数値になりませんでした（学習が発散した可能性があります）。" +
            "別のトレーナーを選ぶ、「4. カラム変換」で数値カラムの変換方法を標準化にする、" +
            "「5. チューニング」で混合精度学習をオフにする、などを試して、新しく学習し直してください。");
    }

    /// <inheritdoc/>
    public async Task<TrainingExecutionResult> ResumeAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView? validationData,
        TuningSession session,
        TransformationStats? transformationStats,
        string labelColumnName,
        string featureColumnName,
        int? seed,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The first progress report shows how many combinations the saved session had already
        // completed.
        ReportProgress(progress, TrainingPhase.Tuning, 0,
            $"セッション再開中... ({session.CompletedTrials}/{session.TotalCombinations}試行完了)");

        Dictionary<string, object> bestParameters;

        // 再開はGridSearchTunerでのみ可能
        if (_tuner is not GridSearchTuner gridTuner)
        {
            // Resume relies on session handling that exists only on GridSearchTuner, so any other
            // tuner fails right away.
            throw new InvalidOperationException("再開機能はGridSearchTunerでのみサポートされています。");
        }

        var tuningProgress = CreateTuningProgressAdapter(progress);

        // The session's thread count is validated before the lock is taken, so an invalid session
        // does not delay other jobs.
        TrainerThreadSettings.Validate(session.TrainerThreadCount);

        // 再開時もチューナー共有状態を書き込むため mutex で直列化する
        await _tunerExecutionMutex.WaitAsync(cancellationToken);
        TuningResult tuningResult;
        int effectiveParallelism;
        try
        {
            // The tuner is rebuilt from the session rather than from a new
            // HyperparameterSearchConfig, so the resumed run keeps its original settings.
            ConfigureTunerForResume(gridTuner, session, trainerDefinition,
                transformationStats);

            (tuningResult, _) = await gridTuner.ResumeAsync(
                mlContext,
                trainerDefinition,
                trainData,
                validationData,
                session,
                labelColumnName,
                featureColumnName,
                tuningProgress,
                cancellationToken);
            // The parallelism comes from the value just restored from the session, read while the
            // lock is still held.
            effectiveParallelism = GetEffectiveParallelism(trainerDefinition, gridTuner.MaxDegreeOfParallelism);
        }
        finally
        {
            _tunerExecutionMutex.Release();
        }

        // ResumeAsyncはTuningResultを返すため、残りの処理を続行
        ThrowIfNoUsableTuningResult(tuningResult, cancellationToken);

        bestParameters = tuningResult.BestParameters;

        // 最終モデル学習
        ReportProgress(progress, TrainingPhase.TrainingFinalModel, 0, "最終モデルを学習中...");

        var finalParameters = new Dictionary<string, object>(bestParameters);

        // セッションに保存された設定を最終モデル学習にも適用する
        TrainerThreadSettings.Apply(finalParameters, session.TrainerThreadCount);
        // The session's class-balance settings are copied into the final parameters, mirroring how
        // ExecuteAsync uses tuningConfig.
        if (session.UseUnbalancedClassHandling)
        {
            finalParameters["UseUnbalancedClassHandling"] = true;
            if (session.PositiveClassRatio.HasValue)
            {
                finalParameters["PositiveClassRatio"] = session.PositiveClassRatio.Value;
            }

            Log.Information("[TrainingExecutionService.ResumeAsync] クラス不均衡対応設定を適用 - 正例比率: {Ratio:P1}",
                session.PositiveClassRatio.GetValueOrDefault());
        }

        IEstimator<ITransformer> trainer = trainerDefinition.CreateTrainer(
            mlContext,
            finalParameters,
            labelColumnName,
            featureColumnName);

        // トレーナーがIConfigurableEstimatorを実装している場合、共通設定を一括で注入
        SetupTorchSharpProgress(trainer, progress, transformationStats, cancellationToken, seed, validationData, session.StoppingCondition);

        ITransformer model = await Task.Run(() =>
            SafeTrainingExecutor.FitSafely(trainer, trainData, trainerDefinition.Id), cancellationToken);

        await ThrowIfFinalModelPredictsNonFiniteAsync(model, validationData ?? trainData, cancellationToken);

        return new TrainingExecutionResult
        {
            Model = model,
            BestParameters = finalParameters,
            TuningResult = tuningResult,
            TransformationStats = transformationStats,
            EffectiveParallelism = effectiveParallelism
        };
    }

    /// <summary>
    /// Ranking trainers always report 1. Other tuners report the requested value, and
    /// GridSearchTuner reports its own property; both are clamped so that 0 or a negative number
    /// becomes 1.
    /// </summary>
    private int GetEffectiveParallelism(ITrainerDefinition trainerDefinition, int fallback)
    {
        if (trainerDefinition.SupportedTask == TaskType.Ranking)
        {
            return 1;
        }
        if (_tuner is not GridSearchTuner gridTuner)
        {
            return Math.Max(1, fallback);
        }

        return Math.Max(1, gridTuner.MaxDegreeOfParallelism);
    }

    /// <summary>
    /// Listeners never receive a value below 1, whichever source raised the event.
    /// </summary>
    private void OnEffectiveParallelismResolved(int parallelism)
    {
        EffectiveParallelismResolved?.Invoke(Math.Max(1, parallelism));
    }

    internal void ConfigureTunerForResume(
        GridSearchTuner tuner,
        TuningSession session,
        ITrainerDefinition trainerDefinition,
        TransformationStats? transformationStats)
    {
        // A session with no saved parallelism resumes with 1.
        tuner.MaxDegreeOfParallelism = session.MaxDegreeOfParallelism ?? 1;
        tuner.TrainerThreadCount = session.TrainerThreadCount;
        tuner.TransformationStats = transformationStats;
        // The same rule as in ExecuteAsync applies: a metric is built only when a factory exists
        // and the type is not Auto, and otherwise the property is cleared.
        if (_metricFactory != null && session.MetricType != TuningMetricType.Auto)
        {
            tuner.TuningMetric = _metricFactory.Create(
                session.MetricType,
                trainerDefinition.SupportedTask,
                session.ReturnRateStrategyId,
                session.ReturnRateUnitBet);
            Log.Information("[TrainingExecutionService.ResumeAsync] TuningMetric設定: {MetricName}", tuner.TuningMetric.Name);
        }
        else
        {
            tuner.TuningMetric = null;
        }
        Log.Information(
            "[TrainingExecutionService.ResumeAsync] GridSearchTuner再構成 - 並列数: {Parallelism} (#1518: 再開実行も並列化対応済み)",
            tuner.MaxDegreeOfParallelism);
    }

    /// <summary>
    /// TuningProgressからTrainingProgressへの変換アダプター
    /// </summary>
    private IProgress<Tuning.TuningProgress>? CreateTuningProgressAdapter(
        IProgress<TrainingProgress>? progress)
    {
        // No sink means no adapter. The tuner is given null instead of a Progress object that
        // would go unused.
        if (progress == null) return null;

        // Each tuning report becomes a Tuning-phase TrainingProgress. Progress<T> delivers
        // callbacks through the synchronization context captured when it is created, or on the
        // thread pool when there is none.
        return new Progress<Tuning.TuningProgress>(tp =>
        {
            // The tuning ratio is mapped into the 20–70% band. For example, a ratio of 0.4 gives
            // 0.2 + 0.4 × 0.5 = 0.4 overall.
            progress.Report(new TrainingProgress
            {
                Phase = TrainingPhase.Tuning,
                PhaseProgress = tp.ProgressRatio,
                OverallProgress = 0.2 + (tp.ProgressRatio * 0.5), // 20%-70%
                Message = tp.Message,
                CurrentTrial = tp.CurrentTrial,
                TotalTrials = tp.TotalTrials,
                CurrentTrialTrainScore = tp.CurrentTrialTrainScore,
                CurrentTrialScore = tp.CurrentTrialScore,
                CurrentBestScore = tp.CurrentBestScore,
                MetricName = tp.MetricName
            });
        });
    }

    /// <summary>
    /// トレーナーがIConfigurableEstimatorを実装している場合、共通設定を一括で注入する
    /// </summary>
    private void SetupTorchSharpProgress(
        IEstimator<ITransformer> trainer,
        IProgress<TrainingProgress>? progress,
        TransformationStats? transformationStats,
        CancellationToken cancellationToken,
        int? seed,
        IDataView? validationData,
        HyperparameterSearchConfig? tuningConfig)
    {
        // Only the early-stopping part of the search config is passed on, and a null config or
        // stopping condition gives null.
        SetupTorchSharpProgressInternal(trainer, progress, transformationStats, cancellationToken,
            seed, validationData, tuningConfig?.StoppingCondition?.EarlyStopping);
    }

    /// <summary>
    /// トレーナーがIConfigurableEstimatorを実装している場合、共通設定を一括で注入する。
    /// 再開時はStoppingConditionを直接渡す。
    /// </summary>
    private void SetupTorchSharpProgress(
        IEstimator<ITransformer> trainer,
        IProgress<TrainingProgress>? progress,
        TransformationStats? transformationStats,
        CancellationToken cancellationToken,
        int? seed,
        IDataView? validationData,
        StoppingCondition? stoppingCondition)
    {
        // On resume, the stopping condition is taken straight from the session. It reaches the
        // same internal method as the ExecuteAsync overload.
        SetupTorchSharpProgressInternal(trainer, progress, transformationStats, cancellationToken,
            seed, validationData, stoppingCondition?.EarlyStopping);
    }

    /// <summary>
    /// 共通設定の注入実装（EarlyStoppingConfig版）。
    /// </summary>
    private void SetupTorchSharpProgressInternal(
        IEstimator<ITransformer> trainer,
        IProgress<TrainingProgress>? progress,
        TransformationStats? transformationStats,
        CancellationToken cancellationToken,
        int? seed,
        IDataView? validationData,
        EarlyStoppingConfig? earlyStopping)
    {
        // Estimators that are not configurable receive none of these settings, including the
        // cancellation token. The call is only logged.
        if (trainer is IConfigurableEstimator configurable)
        {
            Log.Information("[TrainingExecutionService] IConfigurableEstimator 検出 ({Type}) - UiProgress/TransformationStats/CancellationToken/Seed/ValidationData/EarlyStopping を設定",
                trainer.GetType().Name);

            configurable.Configure(new EstimatorConfiguration
            {
                UiProgress = progress,
                TransformationStats = transformationStats,
                CancellationToken = cancellationToken,
                Seed = seed,
                ValidationData = validationData,
                EarlyStopping = earlyStopping
            });
        }
        else
        {
            Log.Debug("[TrainingExecutionService] SetupTorchSharpProgress: 非 IConfigurableEstimator トレーナー - {Type}",
                trainer.GetType().Name);
        }
    }

    /// <summary>
    /// 進捗報告ヘルパー
    /// </summary>
    private void ReportProgress(
        IProgress<TrainingProgress>? progress,
        TrainingPhase phase,
        double phaseProgress,
        string message)
    {
        if (progress == null) return;

        // The final-model phase covers 70–85%, so the report at phase progress 0 shows 0.7. Phases
        // other than tuning and the final fit report 0.
        double overallProgress = phase switch
        {
            TrainingPhase.Tuning => 0.2 + (phaseProgress * 0.5),
            TrainingPhase.TrainingFinalModel => 0.7 + (phaseProgress * 0.15),
            _ => 0
        };

        progress.Report(new TrainingProgress
        {
            Phase = phase,
            PhaseProgress = phaseProgress,
            OverallProgress = overallProgress,
            Message = message
        });
    }
}
