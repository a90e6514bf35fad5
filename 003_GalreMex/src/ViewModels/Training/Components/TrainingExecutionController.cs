/*
 * Runs model training from the UI. StartTrainingAsync checks the current selections, the LibTorch
 * runtime, the GPU, the stopping limits, the split, the seed and the memory estimate. It then
 * builds a TrainingConfig and runs the training service on a thread-pool task. ResumeTrainingAsync
 * builds the config from a saved tuning session instead. Both put the run between
 * PrepareForTraining and FinalizeTrainingAsync, which start and stop resource monitoring, mark the
 * orchestrator entry as training, reload run history and resumable sessions, and force a garbage
 * collection. Progress reports feed the progress tracker and the trial graph, and a successful
 * result is handed to the result, confusion-matrix, feature-importance and saved-model managers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Memory;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Monitoring;
using GalreMex.Services.Training.Runs;
using GalreMex.ViewModels.Training.Components.Interfaces;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services.Training.Tuning;
using GalreMex.Services.Training.Trainers;
using Serilog;

namespace GalreMex.ViewModels.Training.Components;
public partial class TrainingExecutionController : ObservableObject, ITrainingExecutionController
{
    /// <summary>
    /// The current process's start time, read once when the type is first used. It is passed to
    /// MarkInterruptedRunsAsync, so every call hands over the same value, not the time of that
    /// call.
    /// </summary>
    private static readonly DateTime ProcessStartTime = Process.GetCurrentProcess().StartTime;

    private readonly ITrainingService _trainingService;
    private readonly IDialogService _dialogService;
    private readonly IResourceMonitorService _resourceMonitorService;
    private readonly ITuningSessionService _tuningSessionService;
    private readonly IRunStore _runStore;
    /// <summary>
    /// Set only after MarkInterruptedRunsAsync succeeds. If that call throws, the flag stays false
    /// and the marking is tried again on the next RefreshRunHistoryAsync.
    /// </summary>
    private bool _interruptedRunsMarked;
    private readonly ITrainerRegistry _trainerRegistry;
    private readonly IModelStorageService _modelStorageService;
    /// <summary>
    /// Optional. When it is null, StartTrainingAsync skips device resolution and its possible "GPU
    /// not available" stop. ResumeTrainingAsync never uses it.
    /// </summary>
    private readonly IDeviceSelectionService? _deviceSelectionService;
    /// <summary>
    /// The LibTorch availability check used by StartTrainingAsync and ResumeTrainingAsync. It can
    /// be replaced through the constructor, and the static evaluation is the default.
    /// </summary>
    private readonly Func<LibtorchRuntimeAvailability> _getLibtorchRuntimeAvailability;
    private readonly ITrainingOrchestrator _orchestrator;
    private readonly IDispatcher _dispatcher;
    private readonly ITrainingProgressTracker _progress;
    private readonly ITrainingResultManager _results;
    private readonly IOaiDataFileManager _dataFiles;
    private readonly ITrainerSelectionManager _trainerSelection;
    private readonly ITargetSelectionManager _targetSelection;
    private readonly ITrainingRunSettingsManager _runSettings;
    private readonly ITuningMetricSettingsManager _tuningMetricSettings;
    private readonly IDatasetSplitSettingsManager _splitSettings;
    private readonly IEarlyStoppingSettingsManager _earlyStoppingSettings;
    private readonly IGpuDeviceSettingsManager _gpuSettings;
    private readonly IMemoryEstimationManager _memoryEstim;
    private readonly ITransformationSettingsManager _transformationSettings;
    private readonly IConfusionMatrixManager _confusionMatrix;
    private readonly IFeatureImportanceManager _featureImportance;
    private readonly IResourceMonitorTracker _resourceMonitor;
    private readonly ISavedModelManager _models;
    private readonly IResumableSessionManager _sessions;
    private readonly IRunHistoryManager _runHistory;

    public TrainingExecutionController(
        ITrainingService trainingService,
        IDialogService dialogService,
        IResourceMonitorService resourceMonitorService,
        ITuningSessionService tuningSessionService,
        IRunStore runStore,
        ITrainerRegistry trainerRegistry,
        IModelStorageService modelStorageService,
        IDispatcher dispatcher,
        ITrainingOrchestrator orchestrator,
        ITrainingProgressTracker progress,
        ITrainingResultManager results,
        IOaiDataFileManager dataFiles,
        ITrainerSelectionManager trainerSelection,
        ITargetSelectionManager targetSelection,
        ITrainingRunSettingsManager runSettings,
        ITuningMetricSettingsManager tuningMetricSettings,
        IDatasetSplitSettingsManager splitSettings,
        IEarlyStoppingSettingsManager earlyStoppingSettings,
        IGpuDeviceSettingsManager gpuSettings,
        IMemoryEstimationManager memoryEstim,
        ITransformationSettingsManager transformationSettings,
        IConfusionMatrixManager confusionMatrix,
        IFeatureImportanceManager featureImportance,
        IResourceMonitorTracker resourceMonitor,
        ISavedModelManager models,
        IResumableSessionManager sessions,
        IRunHistoryManager runHistory,
        IDeviceSelectionService? deviceSelectionService = null,
        Func<LibtorchRuntimeAvailability>? getLibtorchRuntimeAvailability = null)
    {
        // Every collaborator except the last two parameters is required. Construction throws
        // ArgumentNullException naming the first missing one.
        _trainingService = trainingService ?? throw new ArgumentNullException(nameof(trainingService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _resourceMonitorService = resourceMonitorService ?? throw new ArgumentNullException(nameof(resourceMonitorService));
        _tuningSessionService = tuningSessionService ?? throw new ArgumentNullException(nameof(tuningSessionService));
        _runStore = runStore ?? throw new ArgumentNullException(nameof(runStore));
        _trainerRegistry = trainerRegistry ?? throw new ArgumentNullException(nameof(trainerRegistry));
        _modelStorageService = modelStorageService ?? throw new ArgumentNullException(nameof(modelStorageService));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _progress = progress ?? throw new ArgumentNullException(nameof(progress));
        _results = results ?? throw new ArgumentNullException(nameof(results));
        _dataFiles = dataFiles ?? throw new ArgumentNullException(nameof(dataFiles));
        _trainerSelection = trainerSelection ?? throw new ArgumentNullException(nameof(trainerSelection));
        _targetSelection = targetSelection ?? throw new ArgumentNullException(nameof(targetSelection));
        _runSettings = runSettings ?? throw new ArgumentNullException(nameof(runSettings));
        _tuningMetricSettings = tuningMetricSettings ?? throw new ArgumentNullException(nameof(tuningMetricSettings));
        _splitSettings = splitSettings ?? throw new ArgumentNullException(nameof(splitSettings));
        _earlyStoppingSettings = earlyStoppingSettings ?? throw new ArgumentNullException(nameof(earlyStoppingSettings));
        _gpuSettings = gpuSettings ?? throw new ArgumentNullException(nameof(gpuSettings));
        _memoryEstim = memoryEstim ?? throw new ArgumentNullException(nameof(memoryEstim));
        _transformationSettings = transformationSettings ?? throw new ArgumentNullException(nameof(transformationSettings));
        _confusionMatrix = confusionMatrix ?? throw new ArgumentNullException(nameof(confusionMatrix));
        _featureImportance = featureImportance ?? throw new ArgumentNullException(nameof(featureImportance));
        _resourceMonitor = resourceMonitor ?? throw new ArgumentNullException(nameof(resourceMonitor));
        _models = models ?? throw new ArgumentNullException(nameof(models));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _runHistory = runHistory ?? throw new ArgumentNullException(nameof(runHistory));

        _deviceSelectionService = deviceSelectionService;
        // A null delegate falls back to the static GetLibtorchRuntimeAvailability, so the field is
        // never null after construction.
        _getLibtorchRuntimeAvailability = getLibtorchRuntimeAvailability ?? GetLibtorchRuntimeAvailability;
    }

    /// <summary>
    /// 現在のプロセスが取得できるLibTorch実行条件。
    /// </summary>
    public static LibtorchRuntimeAvailability GetLibtorchRuntimeAvailability()
    {
        // Evaluates again on each call. Nothing here caches the result.
        return LibtorchRuntimeInventory.Evaluate();
    }

    /// <summary>
    /// LibTorch の実行条件を満たさない環境で、TorchSharp 系トレーナーを実行不可にし、
    /// その理由をユーザーに案内する。
    /// </summary>
    public static void ApplyCpuRuntimeGating(List<TrainerItem> trainers)
    {
        // Convenience overload that evaluates the current process's LibTorch availability and
        // gates the list with it.
        ApplyCpuRuntimeGating(trainers, GetLibtorchRuntimeAvailability());
    }

    /// <summary>
    /// The lock only goes one way. If no problem is described, the list is left as it is. Otherwise
    /// only TorchSharp-based trainers are disabled and given the reason. Nothing here re-enables an
    /// item, so a trainer disabled by an earlier call stays disabled even after the runtime becomes
    /// available.
    /// </summary>
    public static void ApplyCpuRuntimeGating(List<TrainerItem> trainers, LibtorchRuntimeAvailability availability)
    {
        var disabledReason = DescribeLibtorchRuntimeProblem(availability);
        if (disabledReason == null)
        {
            return;
        }

        foreach (var trainer in trainers)
        {
            if (trainer.Definition.IsTorchSharpBased)
            {
                trainer.IsEnabled = false;
                trainer.DisabledReason = disabledReason;
            }
        }
    }

    /// <summary>
    /// LibTorch の利用可否から、トレーナーを無効化する理由文を作る。
    /// </summary>
    public static string? DescribeLibtorchRuntimeProblem(LibtorchRuntimeAvailability availability)
    {
        // A null return means the runtime is usable. Callers treat any non-null string as the
        // message to show the user.
        return LibtorchRuntimeInventory.DescribeProblem(availability);
    }

    /// <summary>
    /// The toolkit generates StartTrainingCommand from this method. The command is enabled only
    /// while CanStartTraining holds, that is with a file, target and trainer selected and the
    /// orchestrator not busy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartTraining))]
    private async Task StartTrainingAsync()
    {
        // The selections are read once into locals. From here on the run uses these snapshots, and
        // the file snapshot is later compared with the live selection to see whether it changed
        // during an await.
        var selectedFile = _dataFiles.SelectedFile;
        var selectedTrainer = _trainerSelection.SelectedTrainer;
        var selectedTargetType = _targetSelection.SelectedTargetType;
        // Returns silently without a dialog. This path is normally unreachable because the
        // command's CanExecute needs the same selections.
        if (selectedFile == null || selectedTrainer == null || selectedTargetType == null) return;

        // TryEnter returns null when another operation holds the orchestrator. With using var, an
        // entry that was obtained is disposed when the method ends, after the finally block below
        // has awaited FinalizeTrainingAsync. Early returns before PrepareForTraining dispose it
        // without BeginTraining ever being called.
        using var entry = _orchestrator.TryEnter("学習の開始");
        if (entry == null)
        {
            _dialogService.ShowWarning(_orchestrator.DescribeBusyReason(), "学習を開始できません");
            return;
        }

        // TorchSharpベースの場合、LibTorch実行条件をチェック。
        if (selectedTrainer.Definition.IsTorchSharpBased)
        {
            // The availability delegate is called again at start time rather than trusting the
            // trainer list's gating, so a runtime that became unusable after the list was built
            // still stops the run.
            var problem = DescribeLibtorchRuntimeProblem(_getLibtorchRuntimeAvailability());
            if (problem != null)
            {
                _dialogService.ShowWarning(
                    $"このトレーナー (ニューラルネット) を実行できません。\n\n{problem}",
                    "学習ランタイムが必要");
                return;
            }
        }

        // GPU 要件を再チェック (CUDA が無い環境では警告して停止)。
        if (_deviceSelectionService != null)
        {
            // Only TorchSharp-based trainers are flagged as GPU candidates to the resolver. The
            // resolved device is only logged here and is not placed into the config.
            var result = _deviceSelectionService.Resolve(selectedTrainer.Definition.IsTorchSharpBased);
            if (!result.CanProceed)
            {
                Log.Warning("[TrainingExecutionController] 学習開始キャンセル: {Reason}", result.Reason);
                _dialogService.ShowWarning(
                    $"{result.Reason}\n\n{result.Guidance}",
                    "GPU 加速が利用できません");
                return;
            }
            Log.Information("[TrainingExecutionController] 実行デバイス決定: {Device} ({Reason})",
                result.Device, result.Reason);
        }

        // This check happens before any other state changes, so a missing trial/time limit shows
        // only the warning and leaves everything untouched.
        if (_runSettings.IsStoppingLimitMissing)
        {
            _dialogService.ShowWarning(
                "「5. チューニング」の終了条件で「上限あり」を選んだときは、最大試行回数か最大学習時間のどちらかを選んでください。",
                "学習を開始できません");
            return;
        }

        // The graph metric label is fixed to the return-rate label when that tuning metric is
        // chosen. Otherwise the orchestrator names the metric for the task type derived from the
        // target.
        var taskType = TaskTypeHelper.GetTaskType(selectedTargetType.TargetType);
        var metricName = _tuningMetricSettings.SelectedTuningMetric?.Type == TuningMetricType.ReturnRate
            ? "回収率"
            : _orchestrator.GetMetricName(taskType);

        // Validate returns an error message or null. A non-null message stops the start before
        // anything is prepared.
        var splitOptions = _splitSettings.CreateSplitOptions();
        var splitError = splitOptions.Validate();
        if (splitError != null)
        {
            _dialogService.ShowWarning(splitError, "エラー");
            return;
        }

        // Only TorchSharp trainers use the training seed (see the seed argument below), so a
        // negative seed blocks only them.
        if (selectedTrainer.Definition.IsTorchSharpBased && _runSettings.TrainingSeed < 0)
        {
            _dialogService.ShowWarning(
                "学習シードは0以上の値を指定してください。",
                "エラー");
            return;
        }

        // All validation runs before this prompt, so the user is asked about discarding an unsaved
        // result only when the run would otherwise start. It must come before PrepareForTraining,
        // which clears HasTrainingResult.
        if (!ConfirmDiscardUnsavedResult()) return;

        // Called outside the try, so if it throws, FinalizeTrainingAsync is not run.
        // PrepareForTraining itself stops the resource monitor in that case, and the using
        // declaration still disposes the entry.
        PrepareForTraining(entry, metricName);
        try
        {
            Log.Information("[TrainingExecutionController] 学習開始 - File: {File}, Trainer: {Trainer}, EnableAutoTuning: {EnableTuning}",
                selectedFile.FileName, selectedTrainer.Definition.Id, _runSettings.EnableAutoTuning);

            // 変換設定はファイル選択と同時に非同期で読み込まれるため開始前に完了を待つ。
            await _transformationSettings.WaitForPendingLoadAsync();

            // 学習開始の読み込み待機中にファイルが差し替わっていたら中断する。
            if (!string.Equals(_dataFiles.SelectedFile?.FilePath, selectedFile.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("[TrainingExecutionController] 変換設定の読み込み待機中にデータセット選択が変わったため学習を中断しました - 対象: {Original}, 現在: {Current}",
                    selectedFile.FilePath, _dataFiles.SelectedFile?.FilePath);
                _dialogService.ShowWarning(
                    "学習開始の準備中にデータセットの選択が変更されました。もう一度「学習開始」を押してください。",
                    "選択が変更されました");
                return;
            }

            // Read only after the pending load has finished and the selection has been confirmed
            // unchanged, so the dictionary belongs to the file being trained.
            var transformations = _transformationSettings.GetTransformationsDictionary();

            // Uses the estimate already cached by the estimation manager, unlike the resume path,
            // which computes a fresh one for the session file. A null estimate lets training start
            // and records the "unavailable" context.
            var memoryEstimation = _memoryEstim.MemoryEstimation;
            if (memoryEstimation != null)
            {
                if (memoryEstimation.IsWarning)
                {
                    // Hints are computed against the current parallelism setting, so they describe
                    // what to lower in the present configuration.
                    var reductionHints = MemoryEstimator.GetReductionHints(
                        memoryEstimation, _gpuSettings.Parallelism);
                    var hintsSuffix = reductionHints.Count > 0
                        ? $"\n\n【削減のヒント】\n{string.Join("\n", reductionHints.Select(h => $"・{h}"))}"
                        : "";
                    var detailMessage = $"推定メモリ使用量: {memoryEstimation.TotalEstimatedMB:N0} MB ({memoryEstimation.MemoryUsagePercent:F0}%)\n" +
                        $"  データ準備: {memoryEstimation.DataPrepPeakMB:N0} MB\n" +
                        $"  学習並列: {memoryEstimation.TrainingParallelMB:N0} MB\n" +
                        $"  展開後カラム数: {memoryEstimation.ExpandedColumnCount:N0}\n" +
                        $"  物理メモリ: {memoryEstimation.AvailablePhysicalMemoryMB:N0} MB";

                    // IsDanger is only consulted inside the IsWarning branch, so a danger result
                    // blocks the run only when it is also flagged as a warning.
                    if (memoryEstimation.IsDanger)
                    {
                        var errorMessage = detailMessage + "\n\n推定メモリが物理メモリを超過するため、学習を開始できません。\n" +
                            "以下の方法でメモリ使用量を削減してから再度お試しください:" + hintsSuffix;
                        _dialogService.ShowError(errorMessage, "メモリ不足");
                        Log.Warning("[TrainingExecutionController] メモリ推定が物理メモリを超過するため学習をブロックしました - 推定: {EstimatedMB:N0} MB ({Percent:F0}%), 展開カラム数: {Columns}",
                            memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent, memoryEstimation.ExpandedColumnCount);
                        return;
                    }

                    var confirmMessage = detailMessage + "\n\nメモリ使用量が多くなる可能性があります。" + hintsSuffix + "\n\n学習を続行しますか？";
                    // Declining here returns inside the try, so the monitoring started by
                    // PrepareForTraining is still stopped by the finally block.
                    if (!_dialogService.Confirm(confirmMessage, "メモリ使用量の警告"))
                    {
                        Log.Information("[TrainingExecutionController] メモリ使用量の警告でユーザーがキャンセルしました - 推定: {EstimatedMB:N0} MB ({Percent:F0}%)",
                            memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent);
                        return;
                    }
                    // Sentryにキャプチャされた場合の確認済みコンテキストを記録
                    SentryConfigurationHelper.SetMemoryWarningContext("acknowledged",
                        memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent);
                }
                else
                {
                    // The context label is recorded even for a normal estimate, so a later
                    // captured error always carries one of "acknowledged", "none" or
                    // "unavailable".
                    SentryConfigurationHelper.SetMemoryWarningContext("none",
                        memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent);
                }
            }
            else
            {
                // 見積もり未計算
                SentryConfigurationHelper.SetMemoryWarningContext("unavailable", null, null);
            }

            // Trial and time limits count only when auto-tuning is on and limits are enabled. With
            // tuning off, the flag is false whatever UseMaxTrials and UseMaxTime say. The
            // early-stopping config is passed in either case.
            var stoppingCondition = _orchestrator.CreateStoppingCondition(
                useStoppingLimits: _runSettings.EnableAutoTuning && _runSettings.UseStoppingLimits,
                _runSettings.UseMaxTrials, _runSettings.MaxTrials,
                _runSettings.UseMaxTime, _runSettings.MaxTimeMinutes,
                _earlyStoppingSettings.CreateConfig());

            var customIterations = _trainerSelection.GetCustomIterationValues();
            // No selected metric falls back to Auto.
            var selectedTuningMetric = _tuningMetricSettings.SelectedTuningMetric?.Type ?? TuningMetricType.Auto;
            // With tuning off, this yields an empty search space. With early stopping, it may pin
            // the iteration parameter; see BuildSearchSpace.
            var searchSpace = BuildSearchSpace(
                selectedTrainer.Definition,
                customIterations,
                _runSettings.EnableAutoTuning,
                _earlyStoppingSettings.UseEarlyStopping);
            var parallelism = _gpuSettings.Parallelism;

            var trainingConfig = _orchestrator.CreateTrainingConfig(
                trainerId: selectedTrainer.Definition.Id,
                taskType: taskType,
                targetType: selectedTargetType.TargetType,
                modelConfigName: selectedFile.ConfigName,
                enableTuning: _runSettings.EnableAutoTuning,
                searchSpace: searchSpace,
                stoppingCondition: stoppingCondition,
                maxDegreeOfParallelism: parallelism,
                metricType: selectedTuningMetric,
                returnRateStrategyId: selectedTuningMetric == TuningMetricType.ReturnRate
                    ? _tuningMetricSettings.SelectedBettingStrategy?.StrategyId
                    : null,
                returnRateUnitBet: 100,
                useUnbalancedClassHandling: _targetSelection.UseUnbalancedClassHandling,
                positiveClassRatio: _targetSelection.PositiveClassRatio,
                skipFeatureImportance: !_runSettings.EnableFeatureImportance,
                // 学習シードは TorchSharp 系のトレーナーでのみ使う。それ以外では null を渡す。
                seed: selectedTrainer.Definition.IsTorchSharpBased
                    ? _runSettings.TrainingSeed
                    : null);
            // Null means no per-trainer thread limit. The count is used only when the limit
            // checkbox is on.
            trainingConfig.TuningConfig.TrainerThreadCount = _gpuSettings.UseTrainerThreadLimit
                ? _gpuSettings.TrainerThreadCount
                : null;
            // Captures a snapshot of the UI settings with the transformations actually used and
            // the parallelism from above. The two nulls leave target and trainer to whatever
            // Capture does by default; the resume path passes explicit values there instead.
            trainingConfig.SetupSettings = new TrainingSettingsTransfer(_splitSettings, _runSettings, _targetSelection, _trainerSelection, _earlyStoppingSettings, _tuningMetricSettings, _gpuSettings, _transformationSettings)
                .Capture(transformations, null, null, parallelism);

            // Progress<T> binds to the synchronization context current at construction. It is
            // built here, on the calling thread and before Task.Run, so reports from the worker
            // are posted back to that context.
            var progress = CreateTrainingProgressHandler();

            // Marked immediately before the work is queued, after every prompt and check above has
            // passed.
            _orchestrator.MarkTrainingEntered();

            // The token is also passed to Task.Run. If cancellation was already requested,
            // Task.Run throws OperationCanceledException, which the catch below reports as a
            // cancel.
            var resultResult = await Task.Run(() =>
                _trainingService.TrainFromOaiDataAsync(
                    trainingConfig,
                    selectedFile.FilePath,
                    splitOptions,
                    transformations,
                    progress,
                    _orchestrator.CancellationToken),
                _orchestrator.CancellationToken);

            // There are three outcomes. A success with a value shows results. A failure while the
            // token is cancelled is treated as a user cancel with no error dialog. Any other
            // failure shows the error message.
            if (resultResult.IsSuccess && resultResult.Value != null)
            {
                // The model name prefix is config name and trainer id joined by an underscore, for
                // example "horse" and "FastTree" give "horse_FastTree", which GenerateModelName
                // then turns into the save name.
                HandleTrainingResult(resultResult.Value, $"{selectedFile.ConfigName}_{selectedTrainer.Definition.Id}");
                Log.Information("[TrainingExecutionController] 学習完了 - HasTrainingResult: {HasResult}, ModelSaveName: {ModelName}",
                    _models.HasTrainingResult, _models.ModelSaveName);
                _dialogService.ShowInfo("学習が完了しました！", "完了");
            }
            else if (_orchestrator.CancellationToken.IsCancellationRequested)
            {
                Log.Information("[TrainingExecutionController] 学習キャンセル (Failure結果経由): {Message}",
                    resultResult.ErrorMessage);
                _progress.UpdateProgress(new TrainingProgress
                {
                    Message = "学習がキャンセルされました"
                });
            }
            else
            {
                Log.Warning("[TrainingExecutionController] 学習失敗: {Error}", resultResult.ErrorMessage);
                _dialogService.ShowError($"学習に失敗しました: {resultResult.ErrorMessage}", "エラー");
            }
        }
        catch (OperationCanceledException)
        {
            // TrainingService 内部の経路でキャンセルが例外として伝播した場合のフォールバック。
            _progress.UpdateProgress(new TrainingProgress
            {
                Message = "学習がキャンセルされました"
            });
        }
        catch (Exception ex)
        {
            // The log level comes from UserErrorGuidance based on the exception, and the dialog
            // text comes from the same helper with no extra hint.
            Log.Write(UserErrorGuidance.TrainingFailureLogLevel(ex), ex, "[TrainingExecutionController] 学習中にエラーが発生しました");
            _dialogService.ShowError(UserErrorGuidance.Training(ex, null), "エラー");
        }
        finally
        {
            // Runs for every path after PrepareForTraining, including the early returns inside the
            // try and both catches.
            await FinalizeTrainingAsync(entry);
        }
    }

    /// <summary>
    /// 指定した学習セッションを再開する。
    /// </summary>
    public async Task ResumeTrainingAsync(ITrainingEntry entry)
    {
        // Unlike StartTrainingAsync, this method does not acquire the orchestrator. The caller
        // must pass an entry that is still active and keeps ownership of it, since nothing here
        // disposes it.
        if (entry == null || !entry.IsActive)
        {
            throw new ArgumentException("有効な入場ゲート (ITrainingEntry) を保持したまま呼ぶこと。", nameof(entry));
        }

        // With no selected session it returns silently, leaving the caller's entry unused and not
        // ended.
        var session = _sessions.SelectedSession;
        if (session == null) return;

        // トレーナーを取得
        var trainer = _trainerRegistry.GetAll().FirstOrDefault(t => t.Id == session.TrainerId);
        if (trainer == null)
        {
            _dialogService.ShowError($"トレーナー '{session.TrainerId}' が見つかりません。", "エラー");
            return;
        }

        // A non-null message means the session cannot be resumed with this trainer. It is shown as
        // a warning before any state changes.
        var resumePreflightError = TuningResumeCompatibility.GetPreflightError(
            session, trainer);
        if (resumePreflightError != null)
        {
            _dialogService.ShowWarning(resumePreflightError, "学習を再開できません");
            return;
        }

        if (trainer.IsTorchSharpBased)
        {
            var problem = DescribeLibtorchRuntimeProblem(_getLibtorchRuntimeAvailability());
            if (problem != null)
            {
                _dialogService.ShowWarning(
                    $"このトレーナー (ニューラルネット) を実行できません。\n\n{problem}",
                    "学習ランタイムが必要");
                return;
            }
        }

        // データファイルの存在チェック
        if (!File.Exists(session.OaiDataPath))
        {
            _dialogService.ShowError($"データファイル '{session.OaiDataPath}' が見つかりません。", "エラー");
            return;
        }

        // Sessions with no effective target type are refused rather than guessed.
        var resumeTargetType = session.EffectiveTargetType;
        if (!resumeTargetType.HasValue)
        {
            _dialogService.ShowWarning(
                "この古い学習セッションには目的変数の情報がないため、安全に再開できません。新しく学習を開始してください。",
                "学習を再開できません");
            return;
        }

        // The pattern is false for null, so a session without a stored parallelism passes here and
        // defaults to 1 below. Only stored values of zero or less are refused.
        if (session.MaxDegreeOfParallelism is <= 0)
        {
            _dialogService.ShowWarning(
                "この学習セッションには不正な並列度が保存されているため、安全に再開できません。新しく学習を開始してください。",
                "学習を再開できません");
            return;
        }

        // Sessions without a stored metric name label the graph "Score".
        var metricName = session.MetricName ?? "Score";

        var splitOptions = _splitSettings.CreateSplitOptions();
        // The split's random seed is checked too, unlike the start path. The training seed is
        // checked only for TorchSharp trainers, matching where it is used.
        if (splitOptions.RandomSeed < 0 || (trainer.IsTorchSharpBased && _runSettings.TrainingSeed < 0))
        {
            _dialogService.ShowWarning(
                "シードは0以上の値を指定してください。",
                "エラー");
            return;
        }

        // The suffix is passed on as the log context for the device-settings sync.
        PrepareForTraining(entry, metricName, "（再開）");

        // Set to true just before the stored trial results are added and reset just after. If
        // AddTrialResults throws, the flag stays true, and the catch adds a hint to pick another
        // session.
        bool resultRestoreFailed = false;
        try
        {
            // 既存の試行結果をグラフに追加
            if (session.TrialResults.Count > 0)
            {
                resultRestoreFailed = true;
                _results.AddTrialResults(session.TrialResults);
                resultRestoreFailed = false;
            }

            Log.Information("[TrainingExecutionController] セッション再開 - SessionId: {SessionId}, Trainer: {Trainer}",
                session.SessionId, session.TrainerId);

            // TrainingConfigを作成（MaxDegreeOfParallelism を元セッションから復元）
            var progress = CreateTrainingProgressHandler();

            var maxParallel = session.MaxDegreeOfParallelism ?? 1;
            // The config is built from the session rather than the UI. Tuning is always on in
            // grid-search mode, the label column is fixed to "Label" and the feature list starts
            // empty. Only feature importance and the seed follow the current settings.
            var trainingConfig = new TrainingConfig
            {
                TrainerId = session.TrainerId,
                TaskType = session.TaskType,
                TargetType = resumeTargetType.Value,
                ScoreDirection = session.ScoreDirection,
                LabelColumnName = "Label",
                FeatureColumns = new List<string>(),
                ModelConfigName = Path.GetFileNameWithoutExtension(session.OaiDataPath),
                SkipFeatureImportance = !_runSettings.EnableFeatureImportance,
                // 元セッションの並列度を復元
                MaxDegreeOfParallelism = maxParallel,
                // 学習シードは TorchSharp 系のトレーナーでのみ使う。それ以外では null を渡す。
                Seed = trainer.IsTorchSharpBased ? _runSettings.TrainingSeed : null,
                // 探索条件は元セッションから引き継ぐ。
                TuningConfig = new HyperparameterSearchConfig
                {
                    Mode = SearchMode.GridSearch,
                    EnableTuning = true,
                    TargetType = session.TargetType,
                    ScoreDirection = session.ScoreDirection,
                    TrainerThreadCount = session.TrainerThreadCount,
                    StoppingCondition = session.StoppingCondition
                }
            };

            // Transformations saved in the session are used first. The current UI transformations
            // are used only when the same file is still selected, checked again after the pending
            // load because the selection may change during the await.
            var transformations = session.Transformations;
            if (transformations == null
                && string.Equals(_dataFiles.SelectedFile?.FilePath, session.OaiDataPath, StringComparison.OrdinalIgnoreCase))
            {
                await _transformationSettings.WaitForPendingLoadAsync();
                if (string.Equals(_dataFiles.SelectedFile?.FilePath, session.OaiDataPath, StringComparison.OrdinalIgnoreCase))
                {
                    transformations = _transformationSettings.GetTransformationsDictionary();
                }
            }

            // The run counts as GPU only for a TorchSharp trainer with GPU use enabled and CUDA
            // available.
            var resolvedDeviceIsGpu = trainer.IsTorchSharpBased && _gpuSettings.UseGpu && _gpuSettings.IsCudaAvailable;
            // Ranking tasks and GPU runs are forced to one worker. Otherwise the session's value
            // is used, for example a stored 4 stays 4 on CPU but becomes 1 on GPU.
            var resolvedParallelism = trainer.SupportedTask == TaskType.Ranking || resolvedDeviceIsGpu
                ? 1
                : maxParallel;

            // A fresh estimate for the session's file with the resolved parallelism and current
            // split ratios, so the cached estimate for the UI-selected file is not reused.
            var memoryEstimation = await _memoryEstim.EstimateMemoryUsageForFileAsync(
                        session.OaiDataPath,
                        transformations,
                        resolvedParallelism,
                        splitOptions.TrainRatio,
                        splitOptions.ValidationRatio,
                        _orchestrator.CancellationToken);

            // Checked again after the await. If GPU use or CUDA availability changed while
            // estimating, the resolved parallelism may no longer fit, so the user must press
            // resume again.
            if (resolvedDeviceIsGpu && (!_gpuSettings.UseGpu || !_gpuSettings.IsCudaAvailable))
            {
                _dialogService.ShowWarning(
                    "学習再開の準備中に実行デバイス設定が変更されました。もう一度「再開」を押してください。",
                    "設定が変更されました");
                return;
            }

            // 並列度1では、並列時にのみ必要なキャッシュ分を合計に含めない。
            if (memoryEstimation != null && resolvedParallelism <= 1)
            {
                memoryEstimation.IncludeCacheBaseInTotal = false;
            }

            // A blocked or declined estimate returns inside the try, so the finally block still
            // finalizes.
            if (!ConfirmMemoryUsage(memoryEstimation, resolvedParallelism, "再開"))
            {
                return;
            }

            // Captures the UI settings but overrides target and trainer with the session's values
            // and leaves parallelism null. The fields below then replace most captured values with
            // the session's stored ones, so the saved setup describes the resumed run rather than
            // the current screen.
            var setupSettings = new TrainingSettingsTransfer(_splitSettings, _runSettings, _targetSelection, _trainerSelection, _earlyStoppingSettings, _tuningMetricSettings, _gpuSettings, _transformationSettings)
                .Capture(transformations ?? new Dictionary<string, TransformationConfig>(), resumeTargetType.Value, session.TrainerId, null);
            setupSettings.EnableAutoTuning = true;
            setupSettings.MetricType = session.MetricType;
            setupSettings.BettingStrategyId = session.ReturnRateStrategyId;
            setupSettings.UseUnbalancedClassHandling = session.UseUnbalancedClassHandling;
            setupSettings.Parallelism = resolvedParallelism;
            // A stored limit of zero or less means "no limit", for example MaxTrials 0 gives
            // UseMaxTrials false. Time is handled the same way.
            setupSettings.UseMaxTrials = session.StoppingCondition.MaxTrials > 0;
            setupSettings.MaxTrials = session.StoppingCondition.MaxTrials;
            setupSettings.TrainerThreadCount = session.TrainerThreadCount;
            setupSettings.UseMaxTime = session.StoppingCondition.MaxTimeMinutes > 0;
            setupSettings.MaxTimeMinutes = session.StoppingCondition.MaxTimeMinutes;
            setupSettings.UseStoppingLimits = session.StoppingCondition.HasTrialOrTimeLimit;
            setupSettings.UseEarlyStopping = session.StoppingCondition.EarlyStopping.Enabled;
            setupSettings.Patience = session.StoppingCondition.EarlyStopping.Patience;
            setupSettings.MinDelta = session.StoppingCondition.EarlyStopping.MinDelta;

            // Custom iterations are rebuilt from the session's parameter combinations. Each value
            // of the iteration parameter is converted with the invariant culture and duplicates
            // are removed. Combinations with 100, 200 and 100 give "100,200". Trainers without an
            // iteration parameter get an empty list and UseCustomIterations false.
            var iterationName = trainer.IterationParameterName;
            var customIterations = iterationName == null
                ? Array.Empty<string>()
                : session.AllParameterCombinations
                    .Where(p => p.ContainsKey(iterationName))
                    .Select(p => Convert.ToString(p[iterationName], System.Globalization.CultureInfo.InvariantCulture))
                    .Distinct()
                    .ToArray();

            setupSettings.UseCustomIterations = customIterations.Length != 0;
            setupSettings.CustomIterationsText = string.Join(",", customIterations);
            trainingConfig.SetupSettings = setupSettings;

            // As in the start path, this is marked only after every check and prompt has passed.
            _orchestrator.MarkTrainingEntered();

            var resultResult = await Task.Run(() =>
                _trainingService.ResumeTrainingAsync(
                    trainingConfig,
                    session.OaiDataPath,
                    session,
                    splitOptions,
                    transformations,
                    progress,
                    _orchestrator.CancellationToken),
                _orchestrator.CancellationToken);

            if (resultResult.IsSuccess && resultResult.Value != null)
            {
                // The name prefix uses the data file's name without extension, because the session
                // has no config name.
                HandleTrainingResult(resultResult.Value, $"{Path.GetFileNameWithoutExtension(session.OaiDataPath)}_{session.TrainerId}");
                Log.Information("[TrainingExecutionController] セッション再開完了 - HasTrainingResult: {HasResult}", _models.HasTrainingResult);
                _dialogService.ShowInfo("学習が完了しました！", "完了");
            }
            else if (_orchestrator.CancellationToken.IsCancellationRequested)
            {
                Log.Information("[TrainingExecutionController] セッション再開キャンセル (Failure結果経由): {Message}",
                    resultResult.ErrorMessage);
                _progress.UpdateProgress(new TrainingProgress
                {
                    Message = "学習がキャンセルされました"
                });
            }
            else
            {
                Log.Warning("[TrainingExecutionController] セッション再開失敗: {Error}", resultResult.ErrorMessage);
                _dialogService.ShowError($"学習に失敗しました: {resultResult.ErrorMessage}", "エラー");
            }
        }
        catch (OperationCanceledException)
        {
            _progress.UpdateProgress(new TrainingProgress
            {
                Message = "学習がキャンセルされました"
            });
        }
        catch (Exception ex)
        {
            // The extra text appears only when restoring stored trial results failed. Other
            // exceptions get the helper's default guidance.
            Log.Write(UserErrorGuidance.TrainingFailureLogLevel(ex), ex, "[TrainingExecutionController] セッション再開中にエラーが発生しました");
            _dialogService.ShowError(
                UserErrorGuidance.Training(
                    ex,
                    resultRestoreFailed
                        ? "試行結果の復元に失敗しました。別の学習セッションを選び直してください。解決しない場合はログを添えてサポートへお問い合わせください。"
                        : null),
                "エラー");
        }
        finally
        {
            // Ends the caller's entry and refreshes lists even after an early return or error
            // inside the try.
            await FinalizeTrainingAsync(entry);
        }
    }

    /// <summary>
    /// 選択されたセッション情報に基づいて学習を再開できるか判定する。
    /// </summary>
    public bool CanResumeTraining() =>
        _sessions.HasSelectedSession && !_orchestrator.IsBusy;

    /// <summary>
    /// 学習処理をキャンセルする。
    /// Progress の Message 上書きを抑制し、専用の Cancelling フェーズに切り替える。
    /// </summary>
    [RelayCommand]
    private void CancelTraining()
    {
        // Repeated clicks while a cancel is already in progress do nothing, so Cancel and the
        // progress phase change happen once.
        if (_orchestrator.IsCancelling) return;
        _orchestrator.Cancel();
        // Switches the tracker into its cancelling phase after the token is signalled. From then
        // on, later progress messages do not overwrite the "cancelling" text.
        _progress.MarkCancelling("キャンセル中...");
        Log.Information("[TrainingExecutionController] ユーザーが学習キャンセルを要求しました");
    }

    /// <summary>
    /// 特徴量重要度(SHAP)計算をスキップする。
    /// </summary>
    [RelayCommand]
    private void SkipFeatureImportance()
    {
        // Only forwards the request to the training service. Its effect on a running computation
        // depends on that service.
        _trainingService.SkipFeatureImportance();
    }

    /// <summary>
    /// Returns true at once when there is no unsaved result. Otherwise the user's answer decides,
    /// and a "no" aborts the start before anything is reset.
    /// </summary>
    private bool ConfirmDiscardUnsavedResult() =>
        !_models.HasTrainingResult
        || _dialogService.Confirm(
            "まだ保存していない学習結果があります。新しい学習を始めると、この結果は保存できなくなります。" +
            Environment.NewLine + Environment.NewLine + "続けますか？",
            "保存していない結果があります");

    /// <summary>
    /// Order matters. The entry is switched to training and all previous result, progress,
    /// feature-importance and monitor state is cleared before monitoring starts. Then device
    /// settings are synced and the graph is set up for the new metric.
    /// </summary>
    private void PrepareForTraining(
        ITrainingEntry entry,
        string metricName,
        string logContext = "")
    {
        entry.BeginTraining();
        // Cleared here so the discard prompt and saving reflect only the run about to start.
        // HandleTrainingResult sets it again on success.
        _models.HasTrainingResult = false;
        _progress.Reset();
        _featureImportance.Clear();
        _resourceMonitor.Reset();
        _resourceMonitorService.Start();
        // Only the device sync and graph initialization are guarded. If either throws, monitoring
        // is stopped and the exception is rethrown, but the entry stays in its begun state for the
        // caller to handle.
        try
        {
            _gpuSettings.SyncTorchDeviceSettings(logContext);
            // 初期化に失敗したら監視を止める。
            _results.InitializeGraph(metricName);
        }
        catch
        {
            _resourceMonitorService.Stop();
            throw;
        }
        Log.Information("[TrainingExecutionController] TrainingGraph初期化完了 - MetricName: {MetricName}", metricName);
    }

    private async Task FinalizeTrainingAsync(ITrainingEntry entry)
    {
        // Monitoring is stopped and the entry is ended before the slower refreshes, so the
        // orchestrator is released even while the lists reload.
        _resourceMonitorService.Stop();
        entry.EndTraining();

        // Both refresh methods catch their own exceptions, so a failed reload does not skip the
        // later steps or replace an earlier error.
        await RefreshRunHistoryAsync();
        await RefreshResumableSessionsAsync();

        // GPU/システムメモリを積極解放 - リソース監視に表示させるため必須
        // TorchSharp等が使った大きなメモリをGCに返却してUIに反映させる
        await Task.Run(() =>
        {
            // The second Collect reclaims objects whose finalizers have just run during
            // WaitForPendingFinalizers. The work is on a thread-pool thread, so the calling thread
            // is not blocked while it runs.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        });
        Log.Information("[TrainingExecutionController] 学習後GC実行完了");
    }

    private IProgress<TrainingProgress> CreateTrainingProgressHandler()
    {
        // Every report updates the tracker, but a point is added to the trial graph only when the
        // trial number, train score and validation score are all present. Partial reports never
        // create graph points.
        return new Progress<TrainingProgress>(p =>
        {
            _progress.UpdateProgress(p);

            if (p.CurrentTrial.HasValue && p.CurrentTrialTrainScore.HasValue && p.CurrentTrialScore.HasValue)
            {
                _results.AddTrialResult(p.CurrentTrial.Value, p.CurrentTrialTrainScore.Value, p.CurrentTrialScore.Value);
            }
        });
    }

    /// <summary>
    /// Run on the calling thread after the awaited training, so the managers are updated where the
    /// progress handler was created.
    /// </summary>
    private void HandleTrainingResult(TrainingResult trainingResult, string modelNamePrefix)
    {
        _results.UpdateFromResult(trainingResult);

        // Marks the result as unsaved, so the next start asks before discarding it.
        _models.HasTrainingResult = true;

        _confusionMatrix.UpdateFromAllMetrics(
            trainingResult.TrainMetrics,
            trainingResult.ValidationMetrics,
            trainingResult.TestMetrics);
        _featureImportance.UpdateFromResult(
            trainingResult.FeatureImportance,
            trainingResult.DerivedFeatures,
            trainingResult.ImportedFeatures);

        // The suggested save name is derived from the prefix by the storage service, not chosen by
        // the user.
        _models.ModelSaveName = _modelStorageService.GenerateModelName(modelNamePrefix);
    }

    /// <summary>
    /// 学習設定とチューニング設定に基づいて探索空間を構築する。
    /// </summary>
    private Dictionary<string, object[]> BuildSearchSpace(
        ITrainerDefinition trainerDefinition,
        int[] customIterations,
        bool enableTuning,
        bool earlyStoppingEnabled)
    {
        // With tuning off, the result is always an empty space, whatever the trainer defines.
        if (!enableTuning) return new();

        // The trainer's own search space, with its iteration values replaced or extended by the
        // custom list.
        var searchSpace = trainerDefinition.GetSearchSpaceWithIterations(customIterations);

        // Early Stopping有効時、TrainerのEarlyStoppingIterationValueがあれば
        // 大きなイテレーション数から始めてEarly Stoppingに最適な停止点を見つけさせる
        if (earlyStoppingEnabled
            && trainerDefinition.EarlyStoppingIterationValue.HasValue)
        {
            var iterParamName = trainerDefinition.IterationParameterName;
            // The pinning happens only when the trainer names an iteration parameter that is
            // actually in the space. Otherwise the space is returned unchanged.
            if (iterParamName != null && searchSpace.ContainsKey(iterParamName))
            {
                var maxIter = trainerDefinition.EarlyStoppingIterationValue.Value;
                // All candidate iteration values are replaced by one value. For example, with an
                // early-stopping value of 5000 and candidates 100, 500 and 1000, only 5000 is
                // searched and early stopping decides where to stop.
                searchSpace[iterParamName] = new object[] { maxIter };
                Log.Information("[TrainingExecutionController] Early Stopping有効のため、{ParamName}を固定: {Value}",
                    iterParamName, maxIter);
            }
        }

        return searchSpace;
    }

    /// <summary>
    /// 保存済み学習Run（履歴）を一覧に再読込する（学習履歴タブ用）。
    /// 起動時1回は、終了を記録できないまま残ったRunを失敗へ確定する
    /// （Running のスピナー永久継続を防ぐ）。
    /// </summary>
    public async Task RefreshRunHistoryAsync()
    {
        // Marking runs at most once per controller after a success. If the store call fails, the
        // catch leaves the flag unset and the run list is still loaded below.
        if (!_interruptedRunsMarked)
        {
            try
            {
                var marked = await _runStore.MarkInterruptedRunsAsync(ProcessStartTime);
                _interruptedRunsMarked = true;
                if (marked > 0)
                {
                    Log.Information("[TrainingExecutionController] 終了が記録されていないRun履歴を失敗に更新しました: {Count}件",
                        marked);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[TrainingExecutionController] 終了が記録されていないRun履歴の更新に失敗しました");
                // 次回の更新時に再試行する。
            }
        }

        try
        {
            var runs = await _runStore.GetAllRunsAsync();
            // The store is read asynchronously, but the list manager is updated through the
            // dispatcher so that bound collections change on the UI thread.
            _dispatcher.Invoke(() => _runHistory.SetRuns(runs));
            Log.Information("[TrainingExecutionController] {Count}件のRun履歴を読み込みました", runs.Count);
        }
        catch (Exception ex)
        {
            // A load failure is only logged, and the previous list stays as it was.
            Log.Error(ex, "[TrainingExecutionController] Run履歴の読み込みに失敗しました");
        }
    }

    /// <summary>
    /// 再開可能なセッションを一覧に再読込する。
    /// </summary>
    public async Task RefreshResumableSessionsAsync()
    {
        try
        {
            var sessions = await _tuningSessionService.GetResumableSessionsAsync();
            // As with run history, the session list is updated through the dispatcher.
            _dispatcher.Invoke(() => _sessions.SetSessions(sessions));
            Log.Information("[TrainingExecutionController] {Count}件の再開可能なセッションを読み込みました", sessions.Count);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so FinalizeTrainingAsync still reaches its garbage
            // collection.
            Log.Error(ex, "[TrainingExecutionController] 再開可能なセッションの読み込みに失敗しました");
        }
    }

    /// <summary>
    /// All three selections must be present and the orchestrator idle. StartTrainingAsync checks
    /// the selected values again itself.
    /// </summary>
    private bool CanStartTraining() =>
        _dataFiles.HasSelectedFile && _targetSelection.HasSelectedTarget && _trainerSelection.HasSelectedTrainer && !_orchestrator.IsBusy;

    /// <summary>
    /// メモリ使用量を確認し、物理メモリ超過ならブロック、警告レベルならユーザー確認。
    /// </summary>
    /// <returns>実行を続行してよければtrue</returns>
    private bool ConfirmMemoryUsage(MemoryEstimationResult? memoryEstimation, int parallelism, string action)
    {
        if (memoryEstimation != null)
        {
            if (memoryEstimation.IsWarning)
            {
                var reductionHints = MemoryEstimator.GetReductionHints(memoryEstimation, parallelism);
                var hintsSuffix = reductionHints.Count > 0
                    ? $"\n\n【削減のヒント】\n{string.Join("\n", reductionHints.Select(h => $"・{h}"))}"
                    : "";
                var detailMessage = $"推定メモリ使用量: {memoryEstimation.TotalEstimatedMB:N0} MB ({memoryEstimation.MemoryUsagePercent:F0}%)\n" +
                    $"  データ準備: {memoryEstimation.DataPrepPeakMB:N0} MB\n" +
                    $"  学習並列: {memoryEstimation.TrainingParallelMB:N0} MB\n" +
                    $"  展開後カラム数: {memoryEstimation.ExpandedColumnCount:N0}\n" +
                    $"  物理メモリ: {memoryEstimation.AvailablePhysicalMemoryMB:N0} MB";

                // As in the start path, IsDanger is looked at only for estimates already flagged
                // as warnings.
                if (memoryEstimation.IsDanger)
                {
                    var errorMessage = detailMessage + $"\n\n推定メモリが物理メモリを超過するため、学習を{action}できません。\n" +
                        "以下の方法でメモリ使用量を削減してから再度お試しください:" + hintsSuffix;
                    _dialogService.ShowError(errorMessage, "メモリ不足");
                    Log.Warning("[TrainingExecutionController] メモリ推定が物理メモリを超過するため学習を{Action}できません - 推定: {EstimatedMB:N0} MB ({Percent:F0}%), 展開カラム数: {Columns}",
                        action, memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent, memoryEstimation.ExpandedColumnCount);
                    return false;
                }

                var confirmMessage = detailMessage + "\n\nメモリ使用量が多くなる可能性があります。" + hintsSuffix + $"\n\n学習を{action}しますか？";
                if (!_dialogService.Confirm(confirmMessage, "メモリ使用量の警告"))
                {
                    Log.Information("[TrainingExecutionController] メモリ使用量の警告でユーザーが学習の{Action}をキャンセルしました - 推定: {EstimatedMB:N0} MB ({Percent:F0}%)",
                        action, memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent);
                    return false;
                }
                // Recorded only after the user accepts the warning, so "acknowledged" means the
                // user chose to continue.
                SentryConfigurationHelper.SetMemoryWarningContext("acknowledged",
                    memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent);
            }
            else
            {
                SentryConfigurationHelper.SetMemoryWarningContext("none",
                    memoryEstimation.TotalEstimatedMB, memoryEstimation.MemoryUsagePercent);
            }
        }
        else
        {
            // No estimate does not block. The run continues with the "unavailable" context.
            SentryConfigurationHelper.SetMemoryWarningContext("unavailable", null, null);
        }

        return true;
    }
}
