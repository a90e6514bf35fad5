/*
 * Trains one model per call and records it as a run. The two public entry points share RunAsync
 * and differ only in the execute delegate: a new training passes the tuning settings to
 * ExecuteAsync, while a resume hands the saved session to ResumeAsync. RunAsync looks up the
 * trainer, saves a run record, prepares the data, builds the column statistics, runs the delegate,
 * evaluates the model and fills a TrainingResult. The run record is saved at the start and again
 * at the end with a Completed, Failed or Cancelled status. _featureImportanceCts is shared with
 * SkipFeatureImportance, so another caller can cut short the evaluation step.
 */
using System.Diagnostics;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.Services.Training.DataPreparation.Models;
using GalreMex.Services.Training.Evaluation;
using GalreMex.Services.Training.Execution;
using GalreMex.Services.Training.Execution.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.Training.Trainers;
using Serilog;

namespace GalreMex.Services.Training;

/// <summary>
/// <see cref="ITrainingService"/> の実装。
/// データ準備（分割・ラベル・変換）→ チューニングと最終学習 → 評価・特徴量重要度 → ランの記録、を順に行う。
/// </summary>
public class TrainingService : ITrainingService
{
    private readonly IDataPreparationService _dataPreparation;
    private readonly ITrainerRegistry _trainerRegistry;
    private readonly ITrainingExecutionService _execution;
    private readonly ITrainingEvaluationService _evaluation;
    private readonly IRunStore _runStore;
    /// <summary>
    /// Holds a token source only while EvaluateAsync is running and is null otherwise, so a skip
    /// request made outside that window does nothing.
    /// </summary>
    private CancellationTokenSource? _featureImportanceCts;

    public TrainingService(
        IDataPreparationService dataPreparation,
        ITrainerRegistry trainerRegistry,
        ITrainingExecutionService execution,
        ITrainingEvaluationService evaluation,
        IRunStore runStore)
    {
        _dataPreparation = dataPreparation ?? throw new ArgumentNullException(nameof(dataPreparation));
        _trainerRegistry = trainerRegistry ?? throw new ArgumentNullException(nameof(trainerRegistry));
        _execution = execution ?? throw new ArgumentNullException(nameof(execution));
        _evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
        _runStore = runStore ?? throw new ArgumentNullException(nameof(runStore));
    }

    /// <inheritdoc/>
    public Task<Result<TrainingResult>> TrainFromOaiDataAsync(
        TrainingConfig config,
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        Dictionary<string, TransformationConfig>? transformations,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A new training passes the tuning config, the transformation snapshot, the parallelism
        // limit and the data path through to the executor. The feature column name is fixed to
        // "Features".
        return RunAsync(config, oaiDataPath, splitOptions, transformations, progress, cancellationToken,
            (trainer, data, stats, snapshot, tuningConfig) => _execution.ExecuteAsync(
                data.MlContext, trainer, data.PreprocessedTrainData, data.PreprocessedValidationData,
                tuningConfig, stats, data.LabelColumnName, "Features", config.MaxDegreeOfParallelism,
                config.Seed, oaiDataPath, snapshot, progress, cancellationToken));
    }

    /// <inheritdoc/>
    public Task<Result<TrainingResult>> ResumeTrainingAsync(
        TrainingConfig config,
        string oaiDataPath,
        TuningSession session,
        DatasetSplitOptions splitOptions,
        Dictionary<string, TransformationConfig>? transformations,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked here so that a null session throws before any run record is created, instead of
        // being recorded as a failed run.
        ArgumentNullException.ThrowIfNull(session);
        // A resume discards the snapshot and tuning config that RunAsync builds and takes its
        // settings from the session. MaxDegreeOfParallelism is not passed here.
        return RunAsync(config, oaiDataPath, splitOptions, transformations, progress, cancellationToken,
            (trainer, data, stats, _, _) => _execution.ResumeAsync(
                data.MlContext, trainer, data.PreprocessedTrainData, data.PreprocessedValidationData,
                session, stats, data.LabelColumnName, "Features", config.Seed, progress, cancellationToken));
    }

    /// <inheritdoc/>
    public void SkipFeatureImportance()
    {
        try
        {
            // The field is read once. If evaluation has just finished, the using block may already
            // have disposed that source, which is why ObjectDisposedException is caught.
            _featureImportanceCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 計算が終わった後の要求は無視する
        }
    }

    private async Task<Result<TrainingResult>> RunAsync(
        TrainingConfig config,
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        Dictionary<string, TransformationConfig>? transformations,
        IProgress<TrainingProgress>? progress,
        CancellationToken cancellationToken,
        Func<ITrainerDefinition, PreparedTrainingData, TransformationStats, Dictionary<string, TransformationConfig>, HyperparameterSearchConfig, Task<TrainingExecutionResult>> execute)
    {
        // An unknown trainer id returns a failure before any run record exists, so nothing is
        // saved for it.
        ArgumentNullException.ThrowIfNull(config);
        var trainer = _trainerRegistry.GetById(config.TrainerId);
        if (trainer == null)
        {
            return Result<TrainingResult>.Failure($"トレーナー '{config.TrainerId}' が見つかりません。");
        }

        var run = new Run
        {
            TrainerId = trainer.Id,
            TargetType = config.TargetType,
            ModelConfigName = config.ModelConfigName,
            OaiDataPath = oaiDataPath,
            SetupSettings = config.SetupSettings?.Copy()
        };
        // The run is stored before data preparation so that a failure during preparation still
        // leaves a record. SaveRunAsync never throws.
        await SaveRunAsync(run);
        // The stopwatch starts before data preparation, so TrainingTime covers preparation,
        // execution, evaluation and hashing of the dataset.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var prepared = await _dataPreparation.PrepareDataAsync(
                oaiDataPath, splitOptions, trainer, config.TargetType, transformations, progress, cancellationToken);
            if (!prepared.IsSuccess)
            {
                await FinishRunAsync(run, RunStatus.Failed, prepared.ErrorMessage);
                return Result<TrainingResult>.Failure(prepared.ErrorMessage!);
            }

            // The prepared data is disposed when the try block exits, whether it ends in success
            // or in an exception.
            using var data = prepared.Value;
            var stats = CreateTransformationStats(data);
            // Transformations passed by the caller take priority. Otherwise the ones recorded in
            // the dataset metadata are used.
            var snapshot = transformations ?? data.Metadata.Transformations;
            // With no tuning config, tuning is turned off. The next two lines fill in only the
            // values that are still missing. Score direction is taken from the tuning config, then
            // from the training config, then from the default for the target type.
            var tuningConfig = config.TuningConfig ?? new HyperparameterSearchConfig { EnableTuning = false };
            tuningConfig.TargetType ??= config.TargetType;
            tuningConfig.ScoreDirection ??= config.ScoreDirection ?? TaskTypeHelper.GetDefaultScoreDirection(config.TargetType);

            var executed = await execute(trainer, data, stats, snapshot, tuningConfig);
            // A missing model becomes an exception, which the general catch below records as a
            // Failed run.
            var model = executed.Model ?? throw new InvalidOperationException("学習済みモデルがありません。");

            // 特徴量重要度は SkipFeatureImportance で打ち切れる（モデルと指標はそのまま残る）
            using var featureImportanceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source is published so SkipFeatureImportance can cancel it. Cancelling
            // the caller's token also cancels it.
            _featureImportanceCts = featureImportanceCts;
            // Feature importance is computed only when the trainer supports it and the config does
            // not skip it. Progress maps evaluation onto 90–100% of the overall bar; for example,
            // ratio 0.5 reports 0.95.
            var evaluation = await _evaluation.EvaluateAsync(
                data.MlContext,
                model,
                data.FittedPreprocessor,
                data.PreprocessedTrainData,
                data.PreprocessedValidationData,
                data.TestData,
                trainer.SupportedTask,
                data.LabelColumnName,
                data.FeatureColumns,
                trainer.SupportsFeatureImportance && !config.SkipFeatureImportance,
                (message, ratio) => progress?.Report(new TrainingProgress
                {
                    Phase = TrainingPhase.TrainingFinalModel,
                    PhaseProgress = ratio,
                    OverallProgress = 0.9 + ratio * 0.1,
                    Message = message,
                    IsCalculatingFeatureImportance = true
                }),
                featureImportanceCts.Token);
            _featureImportanceCts = null;
            // Only the caller's token is checked here, so a skip request on the linked source
            // alone does not abort the run.
            cancellationToken.ThrowIfCancellationRequested();

            var result = TrainingResult.Success(model, data.TrainDataSchema);
            result.TrainerId = trainer.Id;
            result.TaskType = trainer.SupportedTask;
            result.TargetType = config.TargetType;
            result.ScoreDirection = tuningConfig.ScoreDirection;
            result.FinalParameters = executed.BestParameters;
            result.TuningResult = executed.TuningResult;
            result.TrainMetrics = evaluation.TrainMetrics;
            result.ValidationMetrics = evaluation.ValidationMetrics;
            result.TestMetrics = evaluation.TestMetrics;
            result.FeatureImportance = evaluation.FeatureImportance;
            result.FeatureColumns = data.FeatureColumns;
            result.LabelColumnName = data.LabelColumnName;
            // An empty or null ModelConfigName in the config falls back to the config name
            // recorded in the dataset metadata.
            result.ModelConfigName = string.IsNullOrEmpty(config.ModelConfigName) ? data.Metadata.ConfigName : config.ModelConfigName;
            // Statistics returned by the executor take priority over the ones built before
            // execution.
            result.TransformationStats = executed.TransformationStats ?? stats;
            result.TrainingFilter = data.Metadata.Filter;
            result.CatalogVersion = data.Metadata.CatalogVersion;
            // The hash uses the caller's token, so a cancellation here ends in the Cancelled
            // branch.
            result.DatasetHash = await DatasetHasher.ComputeAsync(oaiDataPath, cancellationToken);
            result.Seed = config.Seed;
            result.TrainingDataEndDate = data.TrainingDataEndDate;
            result.DerivedFeatures = data.Metadata.DerivedFeatures;
            result.ImportedFeatures = data.Metadata.ImportedFeatures;
            result.TrainingTime = stopwatch.Elapsed;

            // The run record gets the final parameters and metrics only on success. The failure
            // branches leave these values unset.
            run.Parameters = executed.BestParameters;
            run.ValidationMetrics = evaluation.ValidationMetrics;
            run.TestMetrics = evaluation.TestMetrics;
            await FinishRunAsync(run, RunStatus.Completed, null);
            return Result<TrainingResult>.Success(result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await FinishRunAsync(run, RunStatus.Cancelled, null);
            return Result<TrainingResult>.Failure("学習がキャンセルされました。");
        }
        catch (Exception ex)
        {
            // UserErrorGuidance picks the log level from the exception and builds the message
            // shown to the user, which is also stored in the run.
            Log.Write(UserErrorGuidance.TrainingFailureLogLevel(ex), ex, "[TrainingService] 学習中にエラーが発生しました - Trainer: {TrainerId}", trainer.Id);
            var message = UserErrorGuidance.Training(ex, null);
            await FinishRunAsync(run, RunStatus.Failed, message);
            return Result<TrainingResult>.Failure(message);
        }
        finally
        {
            // Clears the field on every exit path, so a later skip request cannot reach a finished
            // run.
            _featureImportanceCts = null;
        }
    }

    /// <summary>
    /// 学習データで Fit した列統計を、推論時に同じ特徴量ベクトルを組み立てられる形で返す
    /// </summary>
    private static TransformationStats CreateTransformationStats(PreparedTrainingData data)
    {
        // Maps each feature column to the logical column whose statistics produced it and records
        // those logical names without duplicates, in order of first appearance. For example,
        // features [Age_0, Age_1, Weight], where the Age stats list Age_0 and Age_1 as outputs,
        // give the order [Age, Weight].
        var columnStats = data.TransformationContext.GetAllStats();
        var order = new List<string>();
        foreach (var feature in data.FeatureColumns)
        {
            // When no stats entry lists the feature, FirstOrDefault returns a default pair whose
            // Key is null, so the feature name itself is used.
            var logical = columnStats.FirstOrDefault(kv => kv.Value.OutputColumnNames?.Contains(feature) == true).Key ?? feature;
            if (!order.Contains(logical)) order.Add(logical);
        }

        return new TransformationStats
        {
            ConfigName = data.Metadata.ConfigName,
            TrainRecordCount = data.TrainRowCount,
            ColumnStats = columnStats,
            FeatureColumnOrder = order
        };
    }

    private async Task FinishRunAsync(Run run, RunStatus status, string? errorMessage)
    {
        run.Status = status;
        run.ErrorMessage = errorMessage;
        // Local time is used here, not UTC.
        run.CompletedAt = DateTime.Now;
        await SaveRunAsync(run);
    }

    private async Task SaveRunAsync(Run run)
    {
        // ランの記録に失敗しても学習そのものは止めない
        try
        {
            // A storage failure is logged as a warning and not rethrown, so a broken run store
            // never changes the training result.
            await _runStore.SaveRunAsync(run);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[TrainingService] ランの記録に失敗しました: {RunId}", run.RunId);
        }
    }
}
