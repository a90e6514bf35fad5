/*
 * Runs an exhaustive grid search over hyperparameter combinations for an ML.NET trainer: one model
 * is trained per combination and scored on both the training and the validation data. TuneAsync
 * first settles a parallelism degree from available memory, GPU use and the thread setting, and
 * caches the data. It then either runs trials as concurrent tasks bounded by a semaphore or, for
 * Ranking tasks, hands over to TuneSequentialAsync. Concurrent trials share a best-score tracker,
 * a stopping checker, counters and a stop flag, guarded by a lock, Interlocked counters and, when
 * resuming, a session mutex. ResumeAsync rebuilds that state from a saved TuningSession, runs only
 * the combinations not yet completed and saves the session after each trial, while a cancelled
 * fresh run saves a resumable session when a session service and data path are set.
 */
using System.Diagnostics;
using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Evaluation;
using GalreMex.Services.Training.Memory;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using Serilog;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// グリッドサーチによるハイパーパラメータチューナー
/// 全てのパラメータ組み合わせを総当たりで試行
/// </summary>
public class GridSearchTuner : IHyperparameterTuner
{
    /// <summary>
    /// Optional session store. When it is null, the cancellation, error and per-trial save steps
    /// are skipped, so nothing from a run can be resumed later.
    /// </summary>
    private readonly ITuningSessionService? _sessionService;

    /// <summary>
    /// Optional device query. When it is null, the GPU condition below evaluates to false, so
    /// TorchSharp trainers keep the parallelism chosen from memory and thread settings.
    /// </summary>
    private readonly IDeviceInfoProvider? _deviceInfoProvider;

    /// <summary>最大並列度</summary>
    public int MaxDegreeOfParallelism { get; set; } = Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    /// 利用可能メモリ（バイト）を返すプロバイダ。
    /// 省略時は <see cref="ParallelismCalculator.GetAvailableMemoryBytes"/> を既定で用いる。
    /// </summary>
    internal Func<long> AvailableMemoryBytesProvider { get; init; } = ParallelismCalculator.GetAvailableMemoryBytes;

    /// <summary>
    /// 確定した有効並列度を通知するコールバック（Rankingタスクは常に逐次実行=1）。
    /// </summary>
    internal event Action<int>? EffectiveParallelismResolved;

    /// <summary>学習データの変換統計（Trainerで使用）</summary>
    public TransformationStats? TransformationStats { get; set; }

    /// <summary>
    /// ハイパーパラメータチューニング用の評価指標
    /// 未設定（null）の場合はタスク種類に応じた既定の評価指標を使用
    /// </summary>
    public ITuningMetric? TuningMetric { get; set; }

    /// <summary>
    /// クラス不均衡モードを使用しているか
    /// - true: 各試行でTrainerに渡す
    /// - false: バランシング軸なしで全試行を実行
    /// </summary>
    public bool UseUnbalancedClassHandling { get; set; }

    /// <summary>
    /// 正例の割合（クラス不均衡対応時に使用）
    /// </summary>
    public double? PositiveClassRatio { get; set; }

    /// <summary>キャンセル時のセッション保存で参照する oai データパス</summary>
    public string? OaiDataPath { get; set; }

    /// <summary>直近のチューニング実行で利用した Transformations の確定値</summary>
    public Dictionary<string, TransformationConfig>? TransformationSnapshot { get; set; }

    /// <summary>
    /// 全試行で共有するトレーナー実行スレッド数
    /// </summary>
    public int? TrainerThreadCount { get; set; }

    /// <summary>
    /// Both dependencies may be omitted. A tuner built with no arguments still runs full searches
    /// and resumes, but it never persists sessions and never detects a GPU.
    /// </summary>
    public GridSearchTuner(
        ITuningSessionService? sessionService = null,
        IDeviceInfoProvider? deviceInfoProvider = null)
    {
        _sessionService = sessionService;
        _deviceInfoProvider = deviceInfoProvider;
    }

    public async Task<TuningResult> TuneAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView validationData,
        HyperparameterSearchConfig config,
        string labelColumnName = "Label",
        string featureColumnName = "Features",
        IProgress<TuningProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The thread count is checked before anything else is done. It is then kept on the
        // instance because BuildTrainerParameters applies it to every trial and CreateSession
        // stores it in a saved session. The reductions that follow write MaxDegreeOfParallelism
        // itself, so they carry over to later calls on the same instance.
        TrainerThreadSettings.Validate(config.TrainerThreadCount);
        TrainerThreadCount = config.TrainerThreadCount;

        // This stopwatch runs for the whole call. It feeds the elapsed-minutes argument of every
        // stopping check and the TotalElapsedTime of the result.
        var totalStopwatch = Stopwatch.StartNew();
        var result = new TuningResult();

        // 利用可能メモリが4GB未満の場合は並列度を1に削減（メモリ不足時のOutOfMemoryException予防）
        long availableMemory = AvailableMemoryBytesProvider();
        // A reading of zero or less counts as unknown and leaves parallelism unchanged. For
        // example, 3 GiB is 3221225472 bytes, which is below the 4294967296-byte threshold, so
        // trials run one at a time. The log divides by 1024^3 to show gigabytes.
        if (availableMemory > 0 && availableMemory < 4L * 1024 * 1024 * 1024) // 4GB未満
        {
            Log.Warning("[GridSearchTuner] 利用可能メモリが4GB未満 ({AvailGB:F1} GB) - 並列度を1に自動削減",
                availableMemory / (1024.0 * 1024 * 1024));
            MaxDegreeOfParallelism = 1;
        }

        // Rankingタスクは逐次実行する
        bool isRankingTask = trainerDefinition.SupportedTask == TaskType.Ranking;

        // Only TorchSharp trainers outside Ranking set this flag. Besides forcing a parallelism of
        // 1, the flag suppresses the parallelism log line below.
        var gpuDetected = false;
        if (!isRankingTask && trainerDefinition.IsTorchSharpBased)
        {
            // Both conditions must hold: the GPU option is selected and CUDA is reported
            // available. A null provider makes the first comparison false, so the null-forgiving
            // access in the log below only runs when a provider exists.
            bool useGpu = _deviceInfoProvider?.UseGpuSelected == true
                && _deviceInfoProvider.IsCudaAvailable();

            if (useGpu)
            {
                gpuDetected = true;
                // With a GPU in use, trials run strictly one after another instead of sharing the
                // device.
                MaxDegreeOfParallelism = 1;
                Log.Information("[GridSearchTuner] TorchSharp + GPU検出 - 並列度を1に自動設定 (デバイス: {Device})",
                    _deviceInfoProvider!.GetDeviceDisplayName());
            }
        }

        if (!isRankingTask && !gpuDetected)
        {
            // This second memory reading is used only for the log message. It can differ from the
            // value that drove the 4 GB check above.
            long parallelismAvailMem = AvailableMemoryBytesProvider();
            Log.Information("[GridSearchTuner] 並列度: {Parallelism} (利用可能メモリ: {AvailGB:F1} GB)",
                MaxDegreeOfParallelism, parallelismAvailMem / (1024.0 * 1024 * 1024));
        }

        // A TorchSharp trainer with an explicit thread count is forced to one trial at a time,
        // whether or not a GPU was found.
        if (trainerDefinition.IsTorchSharpBased
            && TrainerThreadCount.HasValue)
        {
            MaxDegreeOfParallelism = 1;
        }
        // Subscribers get the parallelism that will actually apply: 1 for Ranking, otherwise
        // MaxDegreeOfParallelism raised to at least 1.
        EffectiveParallelismResolved?.Invoke(isRankingTask ? 1 : Math.Max(1, MaxDegreeOfParallelism));

        // データをキャッシュする
        trainData = CacheDataSafely(mlContext, trainData, "trainData");
        // A null validation set falls back to the cached training data. In that case validation
        // scores measure fit on the training rows.
        validationData = CacheDataSafely(mlContext, validationData ?? trainData, "validationData");

        // Ranking タスクの場合は並列実行を無効化して逐次実行
        if (isRankingTask)
        {
            Log.Information("[GridSearchTuner] Rankingタスク検出 - 逐次実行モードで処理");
            // Ranking work leaves here. TuneSequentialAsync caches the already cached views again,
            // rebuilds the combination list and starts its own stopwatch.
            return await TuneSequentialAsync(mlContext, trainerDefinition, trainData, validationData, config,
                labelColumnName, featureColumnName, progress, cancellationToken);
        }

        // パラメータの組み合わせを生成
        var parameterCombinations = GenerateParameterCombinations(config.SearchSpace);
        // The total is the product of the value counts per key. For example, 2 values for one key
        // and 3 for another give 6 trials. An empty search space gives 1 trial, and any key with
        // no values gives 0.
        var totalTrials = parameterCombinations.Count;

        // A configured metric names itself. Otherwise the name follows the task's fallback metric
        // from GetMetricName.
        result.MetricName = TuningMetric?.Name ?? GetMetricName(trainerDefinition.SupportedTask);

        // 並列実行用のスレッドセーフなコレクション
        var trialResults = new System.Collections.Concurrent.ConcurrentBag<TrialResult>();
        // Keyed by position in parameterCombinations, because that position is what a resumed
        // session uses to skip finished combinations. trialResults holds the same results for the
        // final list sorted by trial number.
        var completedTrialsByIndex = new System.Collections.Concurrent.ConcurrentDictionary<int, TrialResult>();
        // Trial numbers come from this counter in the order tasks pass the semaphore and the stop
        // check. They do not follow the combination index, so trial 3 can be combination 7.
        var startedCount = 0; // 試行番号の採番用
        // Counts trials that finished scoring and updating the tracker. It feeds the in-task
        // stopping check and the progress numbers.
        var finishedCount = 0; // 完了試行数

        // 打ち切り判定に用いる採用済み試行数
        int parallelAdmittedCount = 0;

        // The tracker starts at double.MinValue with no best parameters and a no-improvement count
        // of 0.
        var scoreTracker = new BestScoreTracker(double.MinValue, null, 0);
        var stoppingChecker = new TuningStoppingConditionChecker(config.StoppingCondition);

        // 並列実行時のロック用
        var lockObject = new object();
        // Set only inside worker tasks. Once it is true, queued tasks return without training and
        // the launch loop stops creating tasks.
        var stoppedByCondition = false;
        string? stopReason = null;
        // 打ち切り条件検査をタスク起動ループで行ったときの停止理由
        string? queueStopReason = null;

        // Every task is created up front and waits here. The count bounds how many trials train
        // and evaluate at the same moment.
        SemaphoreSlim semaphore = new(MaxDegreeOfParallelism);
        var trainingTasks = new List<Task>();

        // Without a metric, higher scores count as better. The fallback metrics AUC, R²,
        // MacroAccuracy and NDCG all rise with quality.
        bool isHigherBetter = TuningMetric?.IsHigherBetter ?? true;
        // The early-stopping settings go to trainers and to the tracker only when enabled;
        // otherwise they pass null.
        var earlyStoppingConfig = config.StoppingCondition.EarlyStopping.Enabled
            ? config.StoppingCondition.EarlyStopping : null;

        Log.Information("[GridSearchTuner] 並列チューニング開始 - 並列数: {Parallelism}, 総試行数: {Total}",
            MaxDegreeOfParallelism, totalTrials);

        for (var i = 0; i < parameterCombinations.Count; i++)
        {
            // Copying the loop variable gives each lambda its own value. A lambda that captured i
            // would see whatever i holds when the task runs, since a for loop shares one variable
            // across iterations.
            var index = i;
            var parameters = parameterCombinations[i];

            // The admission check runs under the same lock the tasks use. It sees a consistent
            // admitted count, elapsed time and no-improvement count.
            lock (lockObject)
            {
                if (stoppedByCondition)
                {
                    // Leaving the lock block through break releases the lock and ends task
                    // creation. Tasks already created still run.
                    break;
                }

                var (shouldStop, reason) = stoppingChecker.Check(parallelAdmittedCount, totalStopwatch.Elapsed.TotalMinutes, scoreTracker.TrialsWithoutImprovement);
                if (shouldStop)
                {
                    // A stop found while launching is kept apart from a stop found inside a task.
                    // The result reports either one, preferring the in-task reason.
                    queueStopReason = reason;
                    break;
                }

                parallelAdmittedCount++;
            }

            // Passing the token means a task not yet started when cancellation arrives never runs
            // its body. Awaiting WhenAll then surfaces the cancellation.
            var task = Task.Run(async () =>
            {
                var threadId = Environment.CurrentManagedThreadId;

                // The wait sits outside the try. If cancellation throws here, the finally does not
                // release a slot this task never acquired.
                await semaphore.WaitAsync(cancellationToken);

                try
                {
                    // Re-checked after the possibly long wait for a slot, so a cancelled run
                    // starts no new training.
                    cancellationToken.ThrowIfCancellationRequested();

                    // This check counts finished trials rather than admitted ones. It catches time
                    // limits and no-improvement patience that can trip while earlier trials are
                    // still running.
                    lock (lockObject)
                    {
                        if (stoppedByCondition)
                        {
                            // Returning inside the try still runs the finally. The slot is freed,
                            // and the next waiting task reaches this check and also returns at
                            // once.
                            return;
                        }

                        var (finShouldStop, finReason) = stoppingChecker.Check(Volatile.Read(ref finishedCount), totalStopwatch.Elapsed.TotalMinutes, scoreTracker.TrialsWithoutImprovement);
                        if (finShouldStop)
                        {
                            stoppedByCondition = true;
                            stopReason = finReason;
                            return;
                        }
                    }

                    var trialStopwatch = Stopwatch.StartNew();
                    // Numbers start at 1 because Interlocked.Increment returns the new value.
                    var trialNumber = Interlocked.Increment(ref startedCount);

                    Log.Debug("[GridSearchTuner][P{ParamIndex}][T{ThreadId}] 試行開始 - Params: {Params}",
                        index, threadId, FormatParameters(parameters));

                    // 進捗報告（スレッドセーフ）
                    var startedIndex = Volatile.Read(ref finishedCount);
                    ReportProgressSafe(progress, new TuningProgress
                    {
                        CurrentTrial = startedIndex,
                        TotalTrials = totalTrials,
                        CurrentParameters = parameters,
                        CurrentBestScore = scoreTracker.BestScoreOrNull,
                        BestParameters = scoreTracker.BestParameters.Count > 0 ? scoreTracker.BestParameters : null,
                        Message = $"[P{index}] 試行 {startedIndex + 1}/{totalTrials}: {FormatParameters(parameters)}"
                    });

                    // Each trial gets its own MLContext seeded with its combination index, so a
                    // combination's random state does not depend on scheduling. The shared
                    // mlContext is only used for caching.
                    var localMlContext = new MLContext(index);
                    // Builds a copy of the combination with the thread count and class-imbalance
                    // keys added. The stored combination keeps only the searched keys.
                    var trainerParams = BuildTrainerParameters(parameters);

                    // 各試行専用のトレーナー（スレッドセーフ）
                    var trainer = trainerDefinition.CreateTrainer(localMlContext, trainerParams, labelColumnName, featureColumnName);

                    // IConfigurableEstimator の場合は試行ごとの設定を渡す
                    if (trainer is IConfigurableEstimator configurable)
                    {
                        // Trainers that implement IConfigurableEstimator receive the trial index,
                        // transformation stats, token, validation data and early-stopping
                        // settings. Other trainers see only the parameter dictionary.
                        configurable.Configure(new EstimatorConfiguration
                        {
                            TrialIndex = index,
                            TransformationStats = TransformationStats,
                            CancellationToken = cancellationToken,
                            ValidationData = validationData,
                            EarlyStopping = earlyStoppingConfig
                        });
                    }

                    // 学習実行
                    var model = SafeTrainingExecutor.FitSafely(trainer, trainData, trainerDefinition.Id);

                    // スコア評価
                    var (trainScore, score) = await EvaluateTrialAsync(localMlContext, model, trainData,
                        validationData, trainerDefinition.SupportedTask, labelColumnName, parameters, cancellationToken);

                    // The trial time covers both training and the two evaluations.
                    trialStopwatch.Stop();

                    // 結果を記録（スレッドセーフ）
                    var trialResult = new TrialResult
                    {
                        TrialNumber = trialNumber,
                        Parameters = new Dictionary<string, object>(parameters),
                        TrainScore = trainScore,
                        ValidationScore = score,
                        TrainingTime = trialStopwatch.Elapsed,
                        IsBest = false
                    };

                    // The bag feeds the normal result. The index-keyed dictionary is what the
                    // cancellation handler reads to build a resumable session.
                    trialResults.Add(trialResult);
                    completedTrialsByIndex[index] = trialResult;

                    // ベストスコアの更新をチェック
                    if (scoreTracker.TryUpdateBest(score, parameters, trialNumber, isHigherBetter, earlyStoppingConfig))
                    {
                        // Several trials can get this flag as the best score improves over time.
                        // After all tasks finish, the flags are recomputed so only the final best
                        // trial keeps it.
                        trialResult.IsBest = true;
                    }

                    // Incremented only after scoring and the tracker update. The in-task stopping
                    // check therefore counts only trials whose scores are already reflected in the
                    // tracker.
                    var finCount = Interlocked.Increment(ref finishedCount);

                    Log.Debug("[GridSearchTuner][P{ParamIndex}][T{ThreadId}] 試行完了 - TrainScore: {TrainScore:F4}, ValidationScore: {Score:F4}, Time: {Time}, BestScore: {Best:F4}",
                        index, threadId, trainScore, score, trialStopwatch.Elapsed, scoreTracker.BestScore);

                    // 進捗報告
                    ReportProgressSafe(progress, new TuningProgress
                    {
                        CurrentTrial = finCount,
                        TotalTrials = totalTrials,
                        CurrentParameters = parameters,
                        CurrentTrialTrainScore = trainScore,
                        CurrentTrialScore = score,
                        CurrentBestScore = scoreTracker.BestScoreOrNull,
                        BestParameters = scoreTracker.BestParameters,
                        MetricName = result.MetricName,
                        Message = $"[P{index}] 試行 {finCount}/{totalTrials} 完了: Train={trainScore:F4}, Val={score:F4}"
                    });
                }
                finally
                {
                    // Releasing in finally frees the slot on success, on an early return and on
                    // any exception from training or evaluation.
                    semaphore.Release();
                }
            }, cancellationToken);

            trainingTasks.Add(task);
        }

        try
        {
            // Awaiting WhenAll rethrows one exception from the failed or cancelled tasks. Only
            // OperationCanceledException, including TaskCanceledException, leads to a session
            // save; any other failure propagates without one.
            await Task.WhenAll(trainingTasks);
        }
        catch (OperationCanceledException)
        {
            Log.Information("[GridSearchTuner] ユーザーによりキャンセルされました");

            // Indices are sorted by combination position and results by trial number. The two
            // lists are therefore not aligned element for element.
            var completedIndices = completedTrialsByIndex.Keys
                .OrderBy(k => k)
                .ToList();
            var completedTrialResults = completedIndices
                .Select(k => completedTrialsByIndex[k])
                .OrderBy(t => t.TrialNumber)
                .ToList();

            // Saving is skipped inside the helper when there is no service, no OaiDataPath or no
            // completed trial. A failed save is logged there and does not replace the
            // cancellation.
            await TrySaveCancelledSessionAsync(
                trainerDefinition, config, parameterCombinations,
                completedIndices, completedTrialResults, scoreTracker,
                totalStopwatch.Elapsed);

            // Rethrowing after the save lets the caller still observe the cancellation.
            throw;
        }

        totalStopwatch.Stop();

        // 結果を記録（試行番号順に並び替え）
        result.AllTrials = trialResults.OrderBy(t => t.TrialNumber).ToList();
        result.TotalElapsedTime = totalStopwatch.Elapsed;
        result.TotalCombinations = totalTrials;
        // The run counts as stopped early if either check fired. When both set a reason, the
        // in-task reason wins.
        result.StoppedEarly = stoppedByCondition || queueStopReason != null;
        result.StopReason = stopReason ?? queueStopReason;

        // ベストスコアを結果に設定
        result.BestParameters = scoreTracker.BestParameters;
        result.BestValidationScore = scoreTracker.BestScore;
        result.BestTrialNumber = scoreTracker.BestTrialNumber;

        // ベスト試行のマーキング
        foreach (var trial in result.AllTrials)
        {
            // The flags are recomputed from the tracker's final best trial number. This clears the
            // stale flags left on trials that were best only for a while.
            trial.IsBest = (trial.TrialNumber == scoreTracker.BestTrialNumber);
        }

        // The headline names the stop reason when the run ended early.
        ReportCompletion(progress, result, totalTrials,
            result.StoppedEarly ? $"チューニング終了（{result.StopReason}）" : "チューニング完了");

        Log.Information("[GridSearchTuner] 並列チューニング完了 - 完了試行数: {Completed}, 経過時間: {Elapsed}",
            result.CompletedTrials, result.TotalElapsedTime);

        return result;
    }

    /// <summary>
    /// 逐次実行でチューニングを行う（Ranking タスク用）
    /// </summary>
    private async Task<TuningResult> TuneSequentialAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView validationData,
        HyperparameterSearchConfig config,
        string labelColumnName,
        string featureColumnName,
        IProgress<TuningProgress>? progress,
        CancellationToken cancellationToken)
    {
        // This path times itself from here. The time spent before the hand-off in TuneAsync is not
        // counted toward its time limit.
        var totalStopwatch = Stopwatch.StartNew();
        var result = new TuningResult();

        trainData = CacheDataSafely(mlContext, trainData, "trainData (sequential)");
        validationData = CacheDataSafely(mlContext, validationData, "validationData (sequential)");

        // The same search space yields the same combinations in the same order as in TuneAsync.
        var parameterCombinations = GenerateParameterCombinations(config.SearchSpace);
        var totalTrials = parameterCombinations.Count;

        result.MetricName = TuningMetric?.Name ?? GetMetricName(trainerDefinition.SupportedTask);

        var trialResults = new List<TrialResult>();
        var scoreTracker = new BestScoreTracker(double.MinValue, null, 0);
        var stoppingChecker = new TuningStoppingConditionChecker(config.StoppingCondition);
        bool isHigherBetter = TuningMetric?.IsHigherBetter ?? true;
        var earlyStoppingConfig = config.StoppingCondition.EarlyStopping.Enabled
            ? config.StoppingCondition.EarlyStopping : null;

        var stoppedByCondition = false;
        string? stopReason = null;

        Log.Information("[GridSearchTuner] 逐次チューニング開始 - 総試行数: {Total}", totalTrials);

        try
        {
            for (var i = 0; i < parameterCombinations.Count; i++)
            {
                // Cancellation is checked once between trials. The token given to Task.Run below
                // only stops a training that has not started, so a running Fit is not cut short by
                // this method.
                cancellationToken.ThrowIfCancellationRequested();

                // Trials run in list order without skipping, so the trial number is always the
                // combination index plus one.
                var trialNumber = i + 1;
                var parameters = parameterCombinations[i];

                // 打ち切り条件の確認
                var (shouldStop, reason) = stoppingChecker.Check(
                    i, totalStopwatch.Elapsed.TotalMinutes, scoreTracker.TrialsWithoutImprovement);

                if (shouldStop)
                {
                    stoppedByCondition = true;
                    stopReason = reason;
                    break;
                }

                var trialStopwatch = Stopwatch.StartNew();

                Log.Debug("[GridSearchTuner][Trial{TrialNumber}] 試行開始 - Params: {Params}",
                    trialNumber, FormatParameters(parameters));

                progress?.Report(new TuningProgress
                {
                    CurrentTrial = trialNumber,
                    TotalTrials = totalTrials,
                    CurrentParameters = parameters,
                    CurrentBestScore = scoreTracker.BestScoreOrNull,
                    BestParameters = scoreTracker.BestParameters.Count > 0 ? scoreTracker.BestParameters : null,
                    Message = $"試行 {trialNumber}/{totalTrials}: {FormatParameters(parameters)}"
                });

                var trainerParams = BuildTrainerParameters(parameters);

                // The shared mlContext is used here, so sequential trials have no per-combination
                // seed.
                var trainer = trainerDefinition.CreateTrainer(mlContext, trainerParams, labelColumnName, featureColumnName);

                // Task.Run moves the synchronous Fit off the calling thread, so the awaiting
                // caller is not blocked.
                var model = await Task.Run(() =>
                    SafeTrainingExecutor.FitSafely(trainer, trainData, trainerDefinition.Id),
                    cancellationToken);

                var (trainScore, score) = await EvaluateTrialAsync(mlContext, model, trainData,
                    validationData, trainerDefinition.SupportedTask, labelColumnName, parameters, cancellationToken);

                trialStopwatch.Stop();

                var trialResult = new TrialResult
                {
                    TrialNumber = trialNumber,
                    Parameters = new Dictionary<string, object>(parameters),
                    TrainScore = trainScore,
                    ValidationScore = score,
                    TrainingTime = trialStopwatch.Elapsed,
                    IsBest = false
                };

                trialResults.Add(trialResult);

                // On a new best, the earlier flags are cleared straight away, so at most one trial
                // in the list is marked at any point.
                if (scoreTracker.TryUpdateBest(score, parameters, trialNumber, isHigherBetter, earlyStoppingConfig))
                {
                    trialResult.IsBest = true;

                    foreach (var prevBest in trialResults.Where(t => t.IsBest && t.TrialNumber != trialNumber))
                    {
                        prevBest.IsBest = false;
                    }
                }

                Log.Debug("[GridSearchTuner][Trial{TrialNumber}] 試行完了 - TrainScore: {TrainScore:F4}, ValidationScore: {Score:F4}, Time: {Time}, BestScore: {Best:F4}",
                    trialNumber, trainScore, score, trialStopwatch.Elapsed, scoreTracker.BestScore);

                progress?.Report(new TuningProgress
                {
                    CurrentTrial = trialNumber,
                    TotalTrials = totalTrials,
                    CurrentParameters = parameters,
                    CurrentTrialTrainScore = trainScore,
                    CurrentTrialScore = score,
                    CurrentBestScore = scoreTracker.BestScoreOrNull,
                    BestParameters = scoreTracker.BestParameters,
                    MetricName = result.MetricName,
                    Message = $"試行 {trialNumber}/{totalTrials} 完了: Train={trainScore:F4}, Val={score:F4}"
                });
            }
        }
        catch (OperationCanceledException)
        {
            Log.Information("[GridSearchTuner] 逐次チューニングがキャンセルされました");

            // Because trials run in order from index 0, completed positions are simply 0 to
            // count-1. For example, 4 results give indices 0, 1, 2 and 3.
            var completedIndices = Enumerable.Range(0, trialResults.Count).ToList();
            // The new list holds the same trial objects. The IsBest marks rewritten while saving
            // also apply to the trials held in trialResults.
            await TrySaveCancelledSessionAsync(
                trainerDefinition, config, parameterCombinations,
                completedIndices, new List<TrialResult>(trialResults), scoreTracker,
                totalStopwatch.Elapsed);

            throw;
        }

        totalStopwatch.Stop();

        result.AllTrials = trialResults;
        result.TotalElapsedTime = totalStopwatch.Elapsed;
        result.TotalCombinations = totalTrials;  // チューニング対象の総数（完了数ではない）
        result.StoppedEarly = stoppedByCondition;
        result.StopReason = stopReason;

        result.BestParameters = scoreTracker.BestParameters;
        result.BestValidationScore = scoreTracker.BestScore;
        result.BestTrialNumber = scoreTracker.BestTrialNumber;

        ReportCompletion(progress, result, totalTrials,
            stoppedByCondition ? $"チューニング終了（{stopReason}）" : "チューニング完了");

        Log.Information("[GridSearchTuner] 逐次チューニング完了 - 完了試行数: {Completed}, 経過時間: {Elapsed}",
            result.CompletedTrials, result.TotalElapsedTime);

        return result;
    }

    /// <summary>
    /// セッションから再開してチューニングを行う
    /// </summary>
    public async Task<(TuningResult Result, TuningSession Session)> ResumeAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView validationData,
        TuningSession session,
        string labelColumnName = "Label",
        string featureColumnName = "Features",
        IProgress<TuningProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Whatever makes a session resumable is decided by the session itself. Here a session that
        // refuses is rejected before any state is changed.
        if (!session.CanResume)
        {
            throw new InvalidOperationException("このセッションは再開できません。");
        }

        // The saved thread count replaces whatever was set on the instance, so resumed trials use
        // the same thread setting as the first run.
        TrainerThreadSettings.Validate(session.TrainerThreadCount);
        TrainerThreadCount = session.TrainerThreadCount;

        // クラス不均衡モードの状態をセッションから復元
        UseUnbalancedClassHandling = session.UseUnbalancedClassHandling;
        // Both imbalance settings are overwritten from the session, so BuildTrainerParameters adds
        // the same keys as in the first run.
        PositiveClassRatio = session.PositiveClassRatio;

        if (UseUnbalancedClassHandling)
        {
            // A missing ratio is logged as 0 percent. In that case no PositiveClassRatio key is
            // added to trainer parameters.
            Log.Information("[GridSearchTuner.ResumeAsync] クラス不均衡対応設定を復元 - 正例比率: {Ratio:P1}",
                PositiveClassRatio ?? 0.0);
        }

        // セッション状態をInProgressに
        session.State = TuningSessionState.InProgress;

        // Only the thread count and stopping condition are carried over. No search space is needed
        // because the combinations come from session.AllParameterCombinations.
        var config = new HyperparameterSearchConfig
        {
            TrainerThreadCount = session.TrainerThreadCount,
            StoppingCondition = session.StoppingCondition
        };

        return await ExecuteTuningWithSessionAsync(
            mlContext, trainerDefinition, trainData, validationData, config,
            session, labelColumnName, featureColumnName, progress, cancellationToken);
    }

    /// <summary>
    /// セッションを使用してチューニングを実行
    /// </summary>
    private async Task<(TuningResult Result, TuningSession Session)> ExecuteTuningWithSessionAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView validationData,
        HyperparameterSearchConfig config,
        TuningSession session,
        string labelColumnName,
        string featureColumnName,
        IProgress<TuningProgress>? progress,
        CancellationToken cancellationToken)
    {
        // This stopwatch measures only the current run. It is added to the saved elapsed time
        // wherever a total is needed.
        var totalStopwatch = Stopwatch.StartNew();

        // 既存の結果を引き継ぐ
        var result = new TuningResult
        {
            MetricName = session.MetricName,
            TotalCombinations = session.TotalCombinations
        };

        // 既存の試行結果を追加
        foreach (var trial in session.TrialResults)
        {
            // The result starts with every saved trial, so its list and counts cover earlier runs
            // plus this one.
            result.AllTrials.Add(trial);
        }

        // Seeding the tracker with the saved best score, parameters and no-improvement count lets
        // patience continue from where it stopped instead of starting again.
        var scoreTracker = new BestScoreTracker(session.BestScore,
            session.BestParameters.Count > 0 ? session.BestParameters : null,
            session.TrialsWithoutImprovement);

        // The result's best fields are filled only when the session recorded best parameters.
        // Otherwise they keep their defaults until a trial in this run improves on the seeded
        // score.
        if (session.BestParameters.Count > 0)
        {
            result.BestParameters = new Dictionary<string, object>(session.BestParameters);
            result.BestValidationScore = session.BestScore;
        }

        var stoppingChecker = new TuningStoppingConditionChecker(session.StoppingCondition);
        // The score direction comes from the instance's current TuningMetric, not from anything
        // stored in the session.
        bool isHigherBetter = TuningMetric?.IsHigherBetter ?? true;
        var earlyStoppingConfig = session.StoppingCondition.EarlyStopping.Enabled
            ? session.StoppingCondition.EarlyStopping : null;
        // Saved time from earlier runs. Time limits and the stored totals add the current
        // stopwatch to it.
        var previousElapsed = session.TotalElapsedTime;

        // 利用可能メモリが4GB未満の場合は並列度を1に削減（メモリ不足時のOutOfMemoryException予防）
        long availableMemory = AvailableMemoryBytesProvider();
        // The same 4 GB rule as in TuneAsync, applied again because this is a separate entry
        // point.
        if (availableMemory > 0 && availableMemory < 4L * 1024 * 1024 * 1024) // 4GB未満
        {
            Log.Warning("[GridSearchTuner.ResumeAsync] 利用可能メモリが4GB未満 ({AvailGB:F1} GB) - 並列度を1に自動削減",
                availableMemory / (1024.0 * 1024 * 1024));
            MaxDegreeOfParallelism = 1;
        }

        // TorchSharp + GPU 検出: 並列度を1に自動設定
        if (trainerDefinition.IsTorchSharpBased)
        {
            // Unlike TuneAsync, this GPU check also runs for Ranking trainers. Ranking takes the
            // sequential path regardless.
            bool useGpu = _deviceInfoProvider?.UseGpuSelected == true
                && _deviceInfoProvider.IsCudaAvailable();

            if (useGpu)
            {
                MaxDegreeOfParallelism = 1;
                Log.Information("[GridSearchTuner.ResumeAsync] TorchSharp + GPU検出 - 並列度を1に自動設定 (デバイス: {Device})",
                    _deviceInfoProvider!.GetDeviceDisplayName());
            }
        }

        // As in a fresh run, an explicit thread count on a TorchSharp trainer forces one trial at
        // a time.
        if (trainerDefinition.IsTorchSharpBased
            && TrainerThreadCount.HasValue)
        {
            MaxDegreeOfParallelism = 1;
        }

        // Ranking は 1、それ以外は現在の並列度を通知
        EffectiveParallelismResolved?.Invoke(
            trainerDefinition.SupportedTask == TaskType.Ranking ? 1 : Math.Max(1, MaxDegreeOfParallelism));

        var stoppedByCondition = false;
        string? stopReason = null;
        var wasCancelled = false;

        // A parallelism of 1 or less, including after the reductions above, takes the sequential
        // path. Both loops handle cancellation themselves and return it as wasCancelled, so the
        // catch below sees other failures such as training errors or a failing save.
        try
        {
            // Ranking タスクまたは並列度が 1 の場合は逐次実行
            if (trainerDefinition.SupportedTask == TaskType.Ranking || MaxDegreeOfParallelism <= 1)
            {
                (stoppedByCondition, stopReason, wasCancelled) = await RunResumeSequentialLoopAsync(
                    mlContext, trainerDefinition, trainData, validationData,
                    session, result, scoreTracker, stoppingChecker,
                    isHigherBetter, earlyStoppingConfig, previousElapsed, totalStopwatch,
                    labelColumnName, featureColumnName, progress, cancellationToken);
            }
            else
            {
                // 並列経路ではデータをキャッシュする
                trainData = CacheDataSafely(mlContext, trainData, "trainData (resume)");
                // Only this parallel branch caches both sets before they are shared across tasks.
                // The sequential branch trains on the views as passed.
                validationData = CacheDataSafely(mlContext, validationData, "validationData (resume)");

                (stoppedByCondition, stopReason, wasCancelled) = await RunResumeParallelLoopAsync(
                    trainerDefinition, trainData, validationData,
                    session, result, scoreTracker, stoppingChecker,
                    isHigherBetter, earlyStoppingConfig, previousElapsed, totalStopwatch,
                    labelColumnName, featureColumnName, progress, cancellationToken,
                    MaxDegreeOfParallelism);
            }
        }
        catch (Exception ex)
        {
            // The stopwatch is stopped first so the saved elapsed time includes all work done up
            // to the failure.
            totalStopwatch.Stop();

            session.TotalElapsedTime = previousElapsed + totalStopwatch.Elapsed;
            // An error is recorded with the Cancelled state and the exception message as the stop
            // reason, so the saved session looks like an interrupted run.
            session.State = TuningSessionState.Cancelled;
            session.StopReason = $"エラーにより中断: {ex.Message}";

            // 例外による中断時もセッションを保存し再開可能な状態を残す
            if (_sessionService != null)
            {
                try
                {
                    // A save failure is only logged. The original exception is still rethrown
                    // below.
                    await _sessionService.SaveSessionAsync(session);
                    Log.Information("[GridSearchTuner.ResumeAsync] 例外による中断時にセッションを再開可能状態で保存しました - SessionId: {SessionId}, 完了試行数: {Count}",
                        session.SessionId, session.CompletedTrials);
                }
                catch (Exception saveEx)
                {
                    Log.Warning(saveEx, "[GridSearchTuner.ResumeAsync] 例外による中断時のセッション保存に失敗しました");
                }
            }

            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }

        totalStopwatch.Stop();

        // セッションの経過時間を更新
        session.TotalElapsedTime = previousElapsed + totalStopwatch.Elapsed;

        // The result's elapsed time is the total across all runs of the session, not just this
        // one.
        result.TotalElapsedTime = session.TotalElapsedTime;
        // For the result, a cancellation counts as an early stop, alongside the stopping
        // conditions.
        result.StoppedEarly = stoppedByCondition || wasCancelled;
        result.StopReason = stopReason;

        // セッション状態を更新
        // - キャンセル時: Cancelled
        // - 打ち切り条件で終了: Completed（停止理由を記録）
        // - 全試行完了: Completed
        if (wasCancelled)
        {
            // A cancelled resume is stored as Cancelled with the cancellation reason, leaving the
            // remaining combinations for a later resume.
            session.State = TuningSessionState.Cancelled;
            session.StopReason = stopReason;
        }
        else if (stoppedByCondition)
        {
            session.State = TuningSessionState.Completed;
            session.StopReason = stopReason;
        }
        else if (session.RemainingTrials == 0)
        {
            // If none of these branches apply, the state set by ResumeAsync is left unchanged.
            session.State = TuningSessionState.Completed;
        }

        if (_sessionService != null)
        {
            try
            {
                // A failed final save is logged but not thrown, so the caller still receives the
                // result and the updated session object.
                await _sessionService.SaveSessionAsync(session);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GridSearchTuner.ResumeAsync] 最終状態の保存に失敗しました - SessionId: {SessionId}, State: {State}",
                    session.SessionId, session.State);
            }
        }

        // The headline order is cancelled, then stopped by a condition, then completed.
        ReportCompletion(progress, result, session.TotalCombinations,
            wasCancelled ? "チューニングがキャンセルされました"
            : stoppedByCondition ? $"チューニング終了（{stopReason}）"
            : "チューニング完了");

        return (result, session);
    }

    /// <summary>
    /// 再開専用の逐次ループ（Rankingタスク・並列度1の経路）
    /// </summary>
    private async Task<(bool StoppedByCondition, string? StopReason, bool WasCancelled)> RunResumeSequentialLoopAsync(
        MLContext mlContext,
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView validationData,
        TuningSession session,
        TuningResult result,
        BestScoreTracker scoreTracker,
        TuningStoppingConditionChecker stoppingChecker,
        bool isHigherBetter,
        EarlyStoppingConfig? earlyStoppingConfig,
        TimeSpan previousElapsed,
        Stopwatch totalStopwatch,
        string labelColumnName,
        string featureColumnName,
        IProgress<TuningProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stoppedByCondition = false;
        string? stopReason = null;
        var wasCancelled = false;

        try
        {
            // Walks every combination in index order and skips those already recorded as
            // completed. This also skips trials finished in a parallel run that completed out of
            // order.
            for (var index = 0; index < session.AllParameterCombinations.Count; index++)
            {
                if (session.CompletedTrialIndices.Contains(index))
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The count is read from the session, which grows after every trial. Trial numbers
                // therefore continue from the saved ones: with 5 saved trials, the next one is
                // trial 6 whatever its combination index.
                var currentCompleted = session.CompletedTrials;
                // Time limits see the total across runs, not just this run.
                var elapsedMinutes = previousElapsed.TotalMinutes + totalStopwatch.Elapsed.TotalMinutes;

                var (shouldStop, reason) = stoppingChecker.Check(currentCompleted, elapsedMinutes, scoreTracker.TrialsWithoutImprovement);

                if (shouldStop)
                {
                    stoppedByCondition = true;
                    stopReason = reason;
                    break;
                }

                var parameters = session.AllParameterCombinations[index];
                var trialNumber = currentCompleted + 1;
                var trialStopwatch = Stopwatch.StartNew();

                progress?.Report(new TuningProgress
                {
                    CurrentTrial = trialNumber,
                    TotalTrials = session.TotalCombinations,
                    CurrentParameters = parameters,
                    CurrentBestScore = scoreTracker.BestScoreOrNull,
                    BestParameters = result.BestParameters.Count > 0 ? result.BestParameters : null,
                    Message = $"試行 {trialNumber}/{session.TotalCombinations}: {FormatParameters(parameters)}"
                });

                var trainerParams = BuildTrainerParameters(parameters);

                // Ranking trials share the passed context. Other tasks get a context seeded with
                // the combination index, the same seed TuneAsync's parallel path uses for that
                // combination.
                var mlCtx = trainerDefinition.SupportedTask == TaskType.Ranking
                    ? mlContext
                    : new MLContext(index);

                var trainer = trainerDefinition.CreateTrainer(mlCtx, trainerParams, labelColumnName, featureColumnName);

                if (trainer is IConfigurableEstimator configurable)
                {
                    configurable.Configure(new EstimatorConfiguration
                    {
                        TrialIndex = index,
                        TransformationStats = TransformationStats,
                        CancellationToken = cancellationToken,
                        ValidationData = validationData,
                        EarlyStopping = earlyStoppingConfig
                    });
                }

                var model = await Task.Run(() =>
                    SafeTrainingExecutor.FitSafely(trainer, trainData, trainerDefinition.Id),
                    cancellationToken);

                // Evaluation always uses the shared mlContext, even when training used the seeded
                // per-trial context.
                var (trainScore, score) = await EvaluateTrialAsync(mlContext, model, trainData,
                    validationData, trainerDefinition.SupportedTask, labelColumnName, parameters, cancellationToken);

                trialStopwatch.Stop();

                // The IsBest value set in this initializer is replaced below: true on a new best,
                // false otherwise.
                var trialResult = new TrialResult
                {
                    TrialNumber = trialNumber,
                    Parameters = new Dictionary<string, object>(parameters),
                    TrainScore = trainScore,
                    ValidationScore = score,
                    TrainingTime = trialStopwatch.Elapsed,
                    IsBest = score > scoreTracker.BestScore
                };

                // The trial is added to the result and the session, and its index is marked
                // completed. The save at the end of this iteration then lets a later resume skip
                // it.
                result.AllTrials.Add(trialResult);
                session.TrialResults.Add(trialResult);
                session.CompletedTrialIndices.Add(index);

                // On a new best, the result and session best fields are updated together so a save
                // taken now reflects the new best.
                if (scoreTracker.TryUpdateBest(score, parameters, trialNumber, isHigherBetter, earlyStoppingConfig))
                {
                    trialResult.IsBest = true;
                    result.BestParameters = new Dictionary<string, object>(parameters);
                    result.BestValidationScore = score;
                    result.BestTrialNumber = trialNumber;

                    session.BestScore = score;
                    session.BestParameters = new Dictionary<string, object>(parameters);

                    // Older flags are cleared in both lists so each keeps a single marked trial.
                    foreach (var prevBest in result.AllTrials.Where(t => t.IsBest && t.TrialNumber != trialNumber))
                    {
                        prevBest.IsBest = false;
                    }

                    foreach (var prevBest in session.TrialResults.Where(t => t.IsBest && t.TrialNumber != trialNumber))
                    {
                        prevBest.IsBest = false;
                    }
                }
                else
                {
                    trialResult.IsBest = false;
                }

                Log.Debug("[GridSearchTuner] セッション試行完了 - Trial: {Trial}/{Total}, TrainScore: {TrainScore}, ValidationScore: {Score}, BestScore: {Best}",
                    trialNumber, session.TotalCombinations, trainScore, score, scoreTracker.BestScore);

                progress?.Report(new TuningProgress
                {
                    CurrentTrial = trialNumber,
                    TotalTrials = session.TotalCombinations,
                    CurrentParameters = parameters,
                    CurrentTrialTrainScore = trainScore,
                    CurrentTrialScore = score,
                    CurrentBestScore = scoreTracker.BestScoreOrNull,
                    BestParameters = result.BestParameters,
                    MetricName = session.MetricName,
                    Message = $"試行 {trialNumber}/{session.TotalCombinations} 完了: Train={trainScore:F4}, Val={score:F4}"
                });

                // Elapsed time and patience are written before the save, so a resume continues the
                // time limit and the no-improvement count.
                session.TotalElapsedTime = previousElapsed + totalStopwatch.Elapsed;
                session.TrialsWithoutImprovement = scoreTracker.TrialsWithoutImprovement;

                if (_sessionService != null)
                {
                    // Saving after every trial bounds the loss on a crash to the current trial. A
                    // save exception is not a cancellation, so it reaches the caller's error
                    // handler, which marks the session and tries to save again.
                    await _sessionService.SaveSessionAsync(session);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is returned as a flag instead of being rethrown, so the caller finishes
            // the state update and the final save.
            wasCancelled = true;
            stopReason = "ユーザーによりキャンセルされました";
        }

        return (stoppedByCondition, stopReason, wasCancelled);
    }

    /// <summary>
    /// 再開専用の並列ループ
    /// </summary>
    private async Task<(bool StoppedByCondition, string? StopReason, bool WasCancelled)> RunResumeParallelLoopAsync(
        ITrainerDefinition trainerDefinition,
        IDataView trainData,
        IDataView validationData,
        TuningSession session,
        TuningResult result,
        BestScoreTracker scoreTracker,
        TuningStoppingConditionChecker stoppingChecker,
        bool isHigherBetter,
        EarlyStoppingConfig? earlyStoppingConfig,
        TimeSpan previousElapsed,
        Stopwatch totalStopwatch,
        string labelColumnName,
        string featureColumnName,
        IProgress<TuningProgress>? progress,
        CancellationToken cancellationToken,
        int maxDegreeOfParallelism)
    {
        var stoppedByCondition = false;
        string? stopReason = null;
        string? queueStopReason = null;
        var wasCancelled = false;

        // 未完了の試行インデックスを収集
        var completedIndicesSnapshot = new HashSet<int>(session.CompletedTrialIndices);
        var remainingIndices = new List<int>();
        for (var i = 0; i < session.AllParameterCombinations.Count; i++)
        {
            if (!completedIndicesSnapshot.Contains(i))
            {
                remainingIndices.Add(i);
            }
        }

        // The saved completion count before this run. The admission and in-task checks add this
        // run's counters to it.
        var baseCompleted = session.CompletedTrials;

        var parallelAdmittedCount = 0;
        var finishedCount = 0;

        var lockObject = new object();
        // This mutex serializes writes to the result and session, including the asynchronous save.
        // A SemaphoreSlim is used because C# does not allow await inside a lock block.
        var sessionMutex = new SemaphoreSlim(1, 1);
        var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
        var trainingTasks = new List<Task>();

        Log.Information("[GridSearchTuner.ResumeAsync] 並列再開開始 - 並列数: {Parallelism}, 残り試行数: {Remaining}",
            maxDegreeOfParallelism, remainingIndices.Count);

        // A foreach loop variable is fresh on each iteration, so the lambda can capture index
        // directly.
        foreach (var index in remainingIndices)
        {
            lock (lockObject)
            {
                if (stoppedByCondition)
                {
                    break;
                }

                // Admission counts saved trials plus trials admitted in this run. With 5 saved and
                // 3 admitted, the checker sees 8.
                var (shouldStop, reason) = stoppingChecker.Check(baseCompleted + parallelAdmittedCount, previousElapsed.TotalMinutes + totalStopwatch.Elapsed.TotalMinutes, scoreTracker.TrialsWithoutImprovement);
                if (shouldStop)
                {
                    queueStopReason = reason;
                    break;
                }

                parallelAdmittedCount++;
            }

            var parameters = session.AllParameterCombinations[index];

            var task = Task.Run(async () =>
            {
                var threadId = Environment.CurrentManagedThreadId;

                // As in TuneAsync, the wait is outside the try so a cancelled wait never releases
                // an unacquired slot.
                await semaphore.WaitAsync(cancellationToken);

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    lock (lockObject)
                    {
                        if (stoppedByCondition)
                        {
                            return;
                        }

                        // This in-task check counts saved trials plus trials finished in this run,
                        // together with the total time across runs.
                        var (admissionShouldStopInner, admissionStopReasonInner) = stoppingChecker.Check(baseCompleted + Volatile.Read(ref finishedCount),
                            previousElapsed.TotalMinutes + totalStopwatch.Elapsed.TotalMinutes, scoreTracker.TrialsWithoutImprovement);
                        if (admissionShouldStopInner)
                        {
                            stoppedByCondition = true;
                            stopReason = admissionStopReasonInner;
                            return;
                        }
                    }

                    var trialStopwatch = Stopwatch.StartNew();

                    Log.Debug("[GridSearchTuner.ResumeAsync][P{ParamIndex}][T{ThreadId}] 試行開始 - Params: {Params}",
                        index, threadId, FormatParameters(parameters));

                    // The start message shows the total completed so far plus one. Concurrent
                    // starts can show the same number.
                    var startIdx = baseCompleted + Volatile.Read(ref finishedCount);

                    ReportProgressSafe(progress, new TuningProgress
                    {
                        CurrentTrial = startIdx,
                        TotalTrials = session.TotalCombinations,
                        CurrentParameters = parameters,
                        CurrentBestScore = scoreTracker.BestScoreOrNull,
                        BestParameters = scoreTracker.BestParameters.Count > 0 ? scoreTracker.BestParameters : null,
                        Message = $"[P{index}] 試行 {startIdx + 1}/{session.TotalCombinations}: {FormatParameters(parameters)}"
                    });

                    // Seeding by combination index gives a combination the same seed as in a fresh
                    // parallel run.
                    var localMlContext = new MLContext(index);
                    var trainerParams = BuildTrainerParameters(parameters);

                    var trainer = trainerDefinition.CreateTrainer(localMlContext, trainerParams, labelColumnName, featureColumnName);

                    if (trainer is IConfigurableEstimator configurable)
                    {
                        configurable.Configure(new EstimatorConfiguration
                        {
                            TrialIndex = index,
                            TransformationStats = TransformationStats,
                            CancellationToken = cancellationToken,
                            ValidationData = validationData,
                            EarlyStopping = earlyStoppingConfig
                        });
                    }

                    // Fit runs synchronously inside the task. Cancellation reaches it only through
                    // the token given to a configurable estimator.
                    var model = SafeTrainingExecutor.FitSafely(trainer, trainData, trainerDefinition.Id);

                    var (trainScore, score) = await EvaluateTrialAsync(localMlContext, model, trainData,
                        validationData, trainerDefinition.SupportedTask, labelColumnName, parameters, cancellationToken);

                    trialStopwatch.Stop();

                    // 結果を記録（sessionMutex を取得して試行番号 + 共有状態の更新を原子的に実施）
                    await sessionMutex.WaitAsync();
                    TrialResult trialResult;
                    try
                    {
                        // The number is taken under the mutex from the session count. Numbers are
                        // therefore unique and follow completion order: with 5 saved trials, the
                        // first trial to finish in this run becomes 6.
                        var trialNumber = session.CompletedTrials + 1;
                        trialResult = new TrialResult
                        {
                            TrialNumber = trialNumber,
                            Parameters = new Dictionary<string, object>(parameters),
                            TrainScore = trainScore,
                            ValidationScore = score,
                            TrainingTime = trialStopwatch.Elapsed,
                            IsBest = false
                        };

                        // All three updates happen under the mutex, so a save never captures a
                        // trial result without its completed index.
                        result.AllTrials.Add(trialResult);
                        session.TrialResults.Add(trialResult);
                        session.CompletedTrialIndices.Add(index);

                        // The tracker update also happens under the mutex, which keeps its best
                        // trial number matched with the flags cleared below.
                        if (scoreTracker.TryUpdateBest(score, parameters, trialNumber, isHigherBetter, earlyStoppingConfig))
                        {
                            trialResult.IsBest = true;
                            result.BestParameters = new Dictionary<string, object>(parameters);
                            result.BestValidationScore = score;
                            result.BestTrialNumber = trialNumber;

                            session.BestScore = score;
                            session.BestParameters = new Dictionary<string, object>(parameters);

                            foreach (var prevBest in result.AllTrials.Where(t => t.IsBest && t.TrialNumber != trialNumber))
                            {
                                prevBest.IsBest = false;
                            }

                            foreach (var prevBest in session.TrialResults.Where(t => t.IsBest && t.TrialNumber != trialNumber))
                            {
                                prevBest.IsBest = false;
                            }
                        }

                        // Elapsed time and patience are refreshed before every save, so a crash
                        // mid-run still leaves resumable totals.
                        session.TotalElapsedTime = previousElapsed + totalStopwatch.Elapsed;
                        session.TrialsWithoutImprovement = scoreTracker.TrialsWithoutImprovement;

                        if (_sessionService != null)
                        {
                            // Saving inside the mutex keeps saves from overlapping. A save
                            // exception leaves this task and, through WhenAll, reaches the
                            // caller's error handler.
                            await _sessionService.SaveSessionAsync(session);
                        }

                        Log.Debug("[GridSearchTuner.ResumeAsync][P{ParamIndex}][T{ThreadId}] 試行完了 - TrainScore: {TrainScore:F4}, ValidationScore: {Score:F4}, Time: {Time}, BestScore: {Best:F4}",
                            index, threadId, trainScore, score, trialStopwatch.Elapsed, scoreTracker.BestScore);

                        ReportProgressSafe(progress, new TuningProgress
                        {
                            CurrentTrial = trialNumber,
                            TotalTrials = session.TotalCombinations,
                            CurrentParameters = parameters,
                            CurrentTrialTrainScore = trainScore,
                            CurrentTrialScore = score,
                            CurrentBestScore = scoreTracker.BestScoreOrNull,
                            BestParameters = scoreTracker.BestParameters,
                            MetricName = session.MetricName,
                            Message = $"[P{index}] 試行 {trialNumber}/{session.TotalCombinations} 完了: Train={trainScore:F4}, Val={score:F4}"
                        });
                    }
                    finally
                    {
                        sessionMutex.Release();
                    }

                    // Incremented after the mutex is released. A trial that threw before this
                    // point does not count as finished.
                    Interlocked.Increment(ref finishedCount);
                }
                finally
                {
                    // The slot is freed on success, on an early return and on any exception.
                    semaphore.Release();
                }
            }, cancellationToken);

            trainingTasks.Add(task);
        }

        try
        {
            // Only cancellation is handled here. Any other exception from a task propagates to
            // ExecuteTuningWithSessionAsync.
            await Task.WhenAll(trainingTasks);
        }
        catch (OperationCanceledException)
        {
            wasCancelled = true;
            stopReason = "ユーザーによりキャンセルされました";
        }

        // A stop from either check counts. The in-task reason, or the cancellation reason, wins
        // over a stop found while launching.
        return (stoppedByCondition || queueStopReason != null, stopReason ?? queueStopReason, wasCancelled);
    }

    private static void ReportCompletion(
        IProgress<TuningProgress>? progress,
        TuningResult result,
        int totalTrials,
        string headline)
    {
        // Whether any best was recorded decides the message form: the best score, no completed
        // trials, or completed trials without a recorded best.
        var hasBest = result.BestParameters.Count > 0;

        progress?.Report(new TuningProgress
        {
            CurrentTrial = result.CompletedTrials,
            TotalTrials = totalTrials,
            CurrentParameters = result.BestParameters,
            CurrentBestScore = hasBest ? result.BestValidationScore : null,
            BestParameters = result.BestParameters,
            Message = hasBest
                ? $"{headline}: ベストスコア = {result.BestValidationScore:F4}"
                : result.CompletedTrials == 0
                    ? $"{headline}: 完了した試行はありません"
                    : $"{headline}: 有効なスコアの試行はありません"
        });
    }

    /// <summary>
    /// Builds a resumable session from the config and the instance's current settings. It captures
    /// MaxDegreeOfParallelism after any reductions made during the run.
    /// </summary>
    private TuningSession CreateSession(
        ITrainerDefinition trainerDefinition,
        HyperparameterSearchConfig config,
        string oaiDataPath,
        List<Dictionary<string, object>> parameterCombinations)
    {
        return new TuningSession
        {
            ResumeContract = config.ResumeContract,
            OaiDataPath = oaiDataPath,
            TrainerId = trainerDefinition.Id,
            TrainerDisplayName = trainerDefinition.DisplayName,
            TaskType = trainerDefinition.SupportedTask,
            TargetType = config.TargetType,
            ScoreDirection = config.ScoreDirection,
            MetricName = TuningMetric?.Name ?? GetMetricName(trainerDefinition.SupportedTask),
            StoppingCondition = config.StoppingCondition,
            AllParameterCombinations = parameterCombinations,
            UseUnbalancedClassHandling = UseUnbalancedClassHandling,
            PositiveClassRatio = PositiveClassRatio,
            Transformations = TransformationConfigSnapshot.Create(TransformationSnapshot),
            MaxDegreeOfParallelism = MaxDegreeOfParallelism,
            TrainerThreadCount = TrainerThreadCount,
            MetricType = config.MetricType,
            ReturnRateStrategyId = config.ReturnRateStrategyId,
            ReturnRateUnitBet = config.ReturnRateUnitBet
        };
    }

    private async Task TrySaveCancelledSessionAsync(
        ITrainerDefinition trainerDefinition,
        HyperparameterSearchConfig config,
        List<Dictionary<string, object>> parameterCombinations,
        List<int> completedIndices,
        List<TrialResult> completedTrialResults,
        BestScoreTracker scoreTracker,
        TimeSpan elapsed)
    {
        // Nothing is saved without a service, without a data path, or with zero completed trials,
        // because such a session would have nothing to resume.
        if (_sessionService == null || OaiDataPath == null || completedIndices.Count == 0)
        {
            return;
        }

        var session = CreateSession(trainerDefinition, config, OaiDataPath, parameterCombinations);
        // The completed indices tell a resume which combinations to skip. The trial results and
        // tracker values restore its score state.
        session.CompletedTrialIndices = completedIndices;
        session.TrialResults = completedTrialResults;
        session.BestScore = scoreTracker.BestScore;
        session.BestParameters = scoreTracker.BestParameters;

        foreach (var trial in completedTrialResults)
        {
            // The flags are recomputed from the tracker, so only the final best trial stays
            // marked. This updates the same trial objects the caller holds.
            trial.IsBest = (trial.TrialNumber == scoreTracker.BestTrialNumber);
        }

        session.TrialsWithoutImprovement = scoreTracker.TrialsWithoutImprovement;
        session.TotalElapsedTime = elapsed;
        session.State = TuningSessionState.Cancelled;
        session.StopReason = "ユーザーによりキャンセルされました";

        try
        {
            // A failed save is only logged, so the caller's rethrow of the cancellation still
            // happens.
            await _sessionService.SaveSessionAsync(session);
            Log.Information("[GridSearchTuner] キャンセル時に再開用セッションを保存しました - SessionId: {SessionId}, 完了試行数: {Count}",
                session.SessionId, completedIndices.Count);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GridSearchTuner] キャンセル時のセッション保存に失敗しました");
        }
    }

    /// <summary>
    /// データをキャッシュする。OutOfMemoryException 発生時は GC 実行後に一度だけリトライする。
    /// </summary>
    private static IDataView CacheDataSafely(MLContext mlContext, IDataView dataView, string dataName)
    {
        // The first attempt is a plain Cache call. Only an OutOfMemoryException triggers the
        // single retry below.
        try
        {
            return mlContext.Data.Cache(dataView);
        }
        catch (OutOfMemoryException)
        {
            Log.Warning("[GridSearchTuner] {DataName} のCache()でOutOfMemoryException発生 - GC実行後にリトライ", dataName);
            // Requesting one large-object-heap compaction, then collecting, waiting for finalizers
            // and collecting again, also reclaims objects released by finalizers before the retry.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, System.GCCollectionMode.Aggressive, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, System.GCCollectionMode.Aggressive, true, true);

            try
            {
                return mlContext.Data.Cache(dataView);
            }
            catch (OutOfMemoryException ex)
            {
                Log.Error(ex, "[GridSearchTuner] {DataName} のCache()でリトライ後もOutOfMemoryException発生", dataName);
                // A second failure is wrapped in an InvalidOperationException whose message lists
                // ways to cut memory use. The original exception is kept as the inner exception.
                throw new InvalidOperationException(
                    "メモリ不足のため学習データをキャッシュできません。\n" +
                    "以下の方法でメモリ使用量を削減してください:\n" +
                    "・並列度を1に下げる\n" +
                    "・高カーディナリティカラムをOneHotHashに変更する\n" +
                    "・MaxCategoriesを設定してOneHotの展開カラム数を制限する\n" +
                    "・データセットのレコード数を減らす",
                    ex);
            }
        }
    }

    /// <summary>
    /// トレーナー用パラメータを構築（スレッド数・クラス不均衡設定を追加）
    /// </summary>
    private Dictionary<string, object> BuildTrainerParameters(Dictionary<string, object> parameters)
    {
        // A copy is made because adding keys to the combination itself would also change the
        // parameters recorded in trial results and saved sessions.
        var trainerParams = new Dictionary<string, object>(parameters);
        TrainerThreadSettings.Apply(trainerParams, TrainerThreadCount);

        // クラス不均衡モードの設定を追加
        if (UseUnbalancedClassHandling)
        {
            // The imbalance keys are added only in that mode. The ratio is added only when it is
            // known.
            trainerParams["UseUnbalancedClassHandling"] = true;

            if (PositiveClassRatio.HasValue)
            {
                trainerParams["PositiveClassRatio"] = PositiveClassRatio.Value;
            }
        }

        return trainerParams;
    }

    /// <summary>
    /// 進捗報告（報告中の例外はログに記録して無視する）
    /// </summary>
    private void ReportProgressSafe(IProgress<TuningProgress>? progress, TuningProgress value)
    {
        // A handler exception is logged and swallowed so it cannot fail a concurrent trial. The
        // sequential paths call Report directly, so exceptions there propagate.
        try
        {
            progress?.Report(value);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GridSearchTuner] 進捗報告中にエラーが発生しました");
        }
    }

    /// <summary>
    /// ハイパーパラメータ組み合わせを生成
    /// </summary>
    private List<Dictionary<string, object>> GenerateParameterCombinations(
        Dictionary<string, object[]> searchSpace)
    {
        // An empty search space still yields one empty combination, so the trainer is trained once
        // with its default settings.
        if (searchSpace.Count == 0)
        {
            return new List<Dictionary<string, object>> { new() };
        }

        var combinations = new List<Dictionary<string, object>>();
        // Keys are taken in the dictionary's enumeration order, with the first key varying
        // slowest. For {a:[1,2], b:[x,y,z]} the order is (1,x), (1,y), (1,z), (2,x), (2,y), (2,z).
        // A key with no values yields no combinations at all.
        GenerateCombinationsRecursive(searchSpace.ToList(), 0, new Dictionary<string, object>(), combinations);
        return combinations;
    }

    /// <summary>
    /// 再帰的にパラメータ組み合わせを生成
    /// </summary>
    private void GenerateCombinationsRecursive(
        List<KeyValuePair<string, object[]>> parameters,
        int index,
        Dictionary<string, object> current,
        List<Dictionary<string, object>> result)
    {
        // The current dictionary is reused and overwritten at every level, so each complete
        // combination is stored as a copy.
        if (index == parameters.Count)
        {
            result.Add(new Dictionary<string, object>(current));
            return;
        }

        var param = parameters[index];
        foreach (var value in param.Value)
        {
            // Each level overwrites only its own key, so no cleanup is needed after the recursive
            // call returns.
            current[param.Key] = value;
            GenerateCombinationsRecursive(parameters, index + 1, current, result);
        }
    }

    /// <summary>
    /// 試行を評価（学習スコアと検証スコアの両方を計算）
    /// </summary>
    private async Task<(double TrainScore, double ValidationScore)> EvaluateTrialAsync(
        MLContext mlContext,
        ITransformer model,
        IDataView trainData,
        IDataView validationData,
        TaskType taskType,
        string labelColumnName,
        Dictionary<string, object> parameters,
        CancellationToken cancellationToken = default)
    {
        // The validation predictions are computed first so non-finite scores can be rejected
        // before any evaluation work.
        var validationPredictions = model.Transform(validationData);

        // NaN / ∞ スコアを含む予測は無効試行として扱う
        if (PredictionScoreChecks.ContainsNonFiniteScore(validationPredictions))
        {
            Log.Warning("[GridSearchTuner] 検証データの予測に NaN / ∞ が含まれるため、この試行のスコアを無効にします - Params: {Params}",
                FormatParameters(parameters));
            // Both scores come back as NaN and the training-set evaluation is skipped. The caller
            // records the trial and passes the NaN to the tracker.
            return (double.NaN, double.NaN);
        }

        // 学習スコアを計算
        var trainPredictions = model.Transform(trainData);
        // The same metric scores training and validation predictions, so the two values can be
        // compared to spot overfitting.
        var trainScore = await EvaluateModelAsync(mlContext, trainPredictions, taskType, labelColumnName, cancellationToken);

        // 検証スコア
        var score = await EvaluateModelAsync(mlContext, validationPredictions, taskType, labelColumnName, cancellationToken);

        return (trainScore, score);
    }

    /// <summary>
    /// モデルを評価してスコアを取得（学習/検証スコア共通）
    /// ITuningMetric が設定されている場合はそちらを使用
    /// </summary>
    private async Task<double> EvaluateModelAsync(
        MLContext mlContext,
        IDataView predictions,
        TaskType taskType,
        string labelColumnName,
        CancellationToken cancellationToken = default)
    {
        // A configured metric replaces the per-task fallback for both training and validation
        // scores.
        if (TuningMetric != null)
        {
            return await TuningMetric.EvaluateAsync(mlContext, predictions, labelColumnName, cancellationToken);
        }

        // フォールバック: ITuningMetric 未設定の場合は従来の評価ロジック
        return EvaluateModel(mlContext, predictions, taskType, labelColumnName);
    }

    /// <summary>
    /// モデルを評価してスコアを取得
    /// </summary>
    private double EvaluateModel(
        MLContext mlContext,
        IDataView predictions,
        TaskType taskType,
        string labelColumnName)
    {
        switch (taskType)
        {
            case TaskType.BinaryClassification:
                // 二値分類はAUCを使用
                var binaryMetrics = BinaryClassificationEvaluator.Evaluate(mlContext, predictions, labelColumnName);
                // Binary classification is scored by area under the ROC curve, computed by the
                // project's BinaryClassificationEvaluator.
                return binaryMetrics.AreaUnderRocCurve;

            case TaskType.Regression:
                // 回帰モデルはR²値を使用
                var regressionMetrics = mlContext.Regression.Evaluate(predictions, labelColumnName);
                // Regression is scored by R², which can be negative for models worse than
                // predicting the mean.
                return regressionMetrics.RSquared;

            case TaskType.MulticlassClassification:
                // 多クラス分類の場合はMacroAccuracyを使用
                var multiclassMetrics = mlContext.MulticlassClassification.Evaluate(predictions, labelColumnName);
                // Multiclass is scored by MacroAccuracy, the average of per-class accuracies, so
                // small classes weigh as much as large ones.
                return multiclassMetrics.MacroAccuracy;

            // The ranking evaluator needs a key-typed group column, so GroupId is mapped to keys,
            // allowing up to 1000000 distinct groups.
            case TaskType.Ranking:
                // ランキングタスク（GroupId をキーに変換して NDCG を評価）
                var evalDataView = mlContext.Transforms.Conversion
                    .MapValueToKey("GroupIdKey", "GroupId", maximumNumberOfKeys: 1000000)
                    .Fit(predictions).Transform(predictions);
                // The gain list is "0,1,...,17", so a label from 0 to 17 gains its own value.
                var labelGains = string.Join(",", Enumerable.Range(0, 18));
                // With truncation at 10, NDCG is reported for positions 1 to 10. Element 0 is
                // NDCG@1, which matches the metric name.
                var rankingOptions = new Microsoft.ML.Data.RankingEvaluatorOptions
                {
                    DcgTruncationLevel = 10,
                    LabelGains = labelGains
                };
                var rankingMetrics = mlContext.Ranking.Evaluate(evalDataView, rankingOptions, labelColumnName, "GroupIdKey");

                // RankingMetrics.NormalizedDiscountedCumulativeGains は IList<double> 型
                if (rankingMetrics.NormalizedDiscountedCumulativeGains.Count > 0)
                {
                    return rankingMetrics.NormalizedDiscountedCumulativeGains[0];
                }
                // An empty NDCG list scores 0.
                return 0.0;

            default:
                // A task type with no fallback metric throws here. When a TuningMetric is set,
                // this switch is never reached.
                throw new ArgumentException($"未対応のタスク種類: {taskType}");
        }
    }

    /// <summary>
    /// タスク種類から評価指標名を取得
    /// </summary>
    private string GetMetricName(TaskType taskType) => taskType switch
    {
        TaskType.BinaryClassification => "AUC",
        TaskType.Regression => "R²",
        TaskType.MulticlassClassification => "MacroAccuracy",
        TaskType.Ranking => "NDCG@1",
        _ => "Unknown"
    };

    /// <summary>
    /// パラメータをフォーマット
    /// </summary>
    private string FormatParameters(Dictionary<string, object> parameters)
    {
        // Each value is formatted with its own ToString, giving text such as "lr=0.1, leaves=31"
        // for logs and progress messages.
        return string.Join(", ", parameters.Select(kv => $"{kv.Key}={kv.Value}"));
    }
}
