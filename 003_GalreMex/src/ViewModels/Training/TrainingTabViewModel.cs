/*
 * Coordinates the training tab by wiring injected and locally built setting managers together and
 * exposing them to the view. It also drives a three-step workflow phase: Setup, then Running, then
 * Result. Selecting a dataset resets everything derived from it and loads column metadata in the
 * background to rebuild transformation items. Selecting a target rebuilds the trainer list, and
 * selecting a trainer updates the GPU, metric and early-stopping panels. Three fields carry shared
 * state across handlers: a generation counter discards stale metadata loads, `_importMetadata`
 * lets a settings import reuse metadata it already read, and `_resumingSession` changes how a
 * resumed run is described. Dispose cancels pending imports, closes owned windows and removes the
 * handlers added in the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.ML;
using Nordatra.Diagnostics;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.Services.Training.DataPreparation.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Monitoring;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Tuning;
using GalreMex.ViewModels.Training.Components;
using GalreMex.ViewModels.Training.Components.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace GalreMex.ViewModels.Training;

/// <summary>
/// 学習タブのViewModel (Orchestrator Pattern)。
/// 各機能は Manager に委譲し、本クラスは協調と UI プロパティ公開に専念する。
/// 
/// 【設計原則】
/// ① 依存性の方向: ViewModel → Services のみ。View への依存を禁止する。
/// ② 単一の責務: 各 Manager は1つの責務のみを持つ。
/// ③ 状態の一元管理: UI 状態は各 Manager で保持し、本クラスは参照のみ。
/// 
/// 【責務】
/// - 各 Manager の初期化とプロパティ公開
/// - OAIデータファイルの読み込み
/// - 目的変数選択とトレーナー一覧の更新
/// - 分割率計算
/// </summary>
public partial class TrainingTabViewModel : ObservableObject, IDisposable
{
    private readonly IAppContext _appContext;
    private readonly IModelConfigService _modelConfigService;
    private readonly ITrainingService _trainingService;
    private readonly IModelStorageService _modelStorageService;
    private readonly IModelCatalog _modelCatalog;
    /// <summary>
    /// True when the constructor created the catalog itself because none was injected; Dispose
    /// disposes the catalog only in that case and leaves an injected catalog to whoever supplied
    /// it.
    /// </summary>
    private readonly bool _ownsModelCatalog;
    /// <summary>
    /// The last list instance pushed into Models. RefreshSavedModels compares the catalog's list to
    /// it by reference and skips the whole refresh when the catalog still returns the same
    /// instance.
    /// </summary>
    private IReadOnlyList<SavedModelInfo>? _lastAppliedModels;
    private readonly ITrainerRegistry _trainerRegistry;
    private readonly ITuningSessionService _tuningSessionService;
    private readonly IRunStore _runStore;
    private readonly IDispatcher _dispatcher;
    private readonly IDataPreparationService _dataPreparationService;
    private readonly IWindowFactory _windowFactory;
    private readonly ITrainingRunDetailPresenter _runDetailPresenter;
    private readonly IExperimentManagerPresenter _experimentManagerPresenter;
    private readonly IDialogService _dialogService;
    private readonly IBulkDeletionDialogs _deletionDialogs;
    private readonly IResourceMonitorService _resourceMonitorService;
    /// <summary>
    /// Optional provider; when it is null, the constructor skips pushing the GPU and
    /// mixed-precision choices into it.
    /// </summary>
    private readonly IDeviceInfoProvider? _deviceInfoProvider;
    /// <summary>
    /// Optional; passed as is to the execution controller, which may receive null.
    /// </summary>
    private readonly IDeviceSelectionService? _deviceSelectionService;
    /// <summary>
    /// Optional delegate asked, per model name, whether an active voting run uses that model. When
    /// it is null, DeleteModelAsync reports no model as in use.
    /// </summary>
    private readonly ActiveVotingModelUsageQuery? _isModelUsedByActiveVoting;
    /// <summary>
    /// Key describing the conditions behind the transformed-data viewer that is currently shown. A
    /// repeated preview with an equal key brings that window forward instead of preparing the data
    /// again. It is null when no window is tracked or when the key could not be built.
    /// </summary>
    private string? _dataViewerKey;
    /// <summary>
    /// Incremented on every dataset selection change, including clearing it. Each asynchronous
    /// transformation load captures the value it started with and discards its result if the
    /// counter has moved on. The increment is unchecked, so it wraps from int.MaxValue to
    /// int.MinValue, and the equality test still works.
    /// </summary>
    private int _transformationLoadGeneration;

    /// <summary>
    /// Wrapper around the transformed-data viewer window that lets preview activate, close or
    /// replace it, and lets Dispose close it.
    /// </summary>
    private readonly Nordatra.WpfFoundation.Services.SingleInstanceWindow<Window>
        _dataViewerWindow = new();

    /// <summary>
    /// Current workflow step. When it changes, the generated Phase property re-raises the three
    /// phase flags and PhaseHeadlineText and re-evaluates BackToSetupCommand. It is set by the
    /// training start and end events, BackToSetup, ShowLastResult, a successful save and a settings
    /// import.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSetupPhase))]
    [NotifyPropertyChangedFor(nameof(IsRunningPhase))]
    [NotifyPropertyChangedFor(nameof(IsResultPhase))]
    [NotifyPropertyChangedFor(nameof(PhaseHeadlineText))]
    [NotifyCanExecuteChangedFor(nameof(BackToSetupCommand))]
    private TrainingWorkflowPhase _phase;

    /// <summary>
    /// Built once when training starts, from either the current selections or the session being
    /// resumed.
    /// </summary>
    [ObservableProperty]
    private string _runningSubjectText = string.Empty;

    /// <summary>
    /// Multi-line summary of split ratios, metric and tuning mode, captured at training start
    /// together with RunningSubjectText.
    /// </summary>
    [ObservableProperty]
    private string _runningSettingsSummary = string.Empty;

    /// <summary>
    /// Set only while ResumeTrainingWithConfirmationAsync is running. OnTrainingStarted reads it so
    /// the subject and summary describe the resumed session instead of the current editor
    /// selections.
    /// </summary>
    private TuningSession? _resumingSession;

    /// <summary>
    /// Dataset metadata already read by LoadRunSettingsAsync; it is non-null only while that method
    /// assigns the dataset, target and trainer. OnDataFileSelected uses it instead of reading the
    /// file again, and OnTargetSelected uses it to skip resetting the positive-class handling
    /// default.
    /// </summary>
    private OaiDataMetadata? _importMetadata;

    /// <summary>
    /// Multi-selection of saved models. DeleteModelAsync prefers it over Models.SelectedModel, and
    /// RefreshSavedModels re-maps its entries onto the instances of each new list.
    /// </summary>
    public ObservableCollection<SavedModelInfo> SelectedModels { get; } = new();

    /// <summary>
    /// Set while LoadRunSettingsAsync runs; that method returns at once when the flag is already
    /// set, so two imports cannot overlap.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingRunSettings;

    /// <summary>
    /// Cancelled by Dispose. Settings imports, pending transformation loads and the idle wait in
    /// CancelTrainingAndWaitForIdleAsync check it, so work that finishes after disposal leaves the
    /// UI state alone.
    /// </summary>
    private readonly CancellationTokenSource _settingsImportLifetime = new();

    public IDatasetSplitSettingsManager SplitSettings { get; }
    public IEarlyStoppingSettingsManager EarlyStoppingSettings { get; }
    public IConfusionMatrixManager ConfusionMatrix { get; }
    public ITransformationSettingsManager TransformationSettings { get; }
    public IOaiDataFileManager DataFiles { get; }
    public ISavedModelManager Models { get; }
    public IResumableSessionManager Sessions { get; }
    public ITrainerSelectionManager TrainerSelection { get; }
    public ITrainingProgressTracker Progress { get; }
    public ITrainingResultManager Results { get; }
    public ITrainingOrchestrator Orchestrator { get; }
    public IRunHistoryManager RunHistory { get; }
    public IFeatureImportanceManager FeatureImportance { get; }
    public IResourceMonitorTracker ResourceMonitor { get; }
    public IGpuDeviceSettingsManager GpuSettings { get; }
    /// <summary>
    /// Built in the constructor from the GPU, transformation, split and data-file managers rather
    /// than injected.
    /// </summary>
    public IMemoryEstimationManager MemoryEstim { get; }
    public ITuningMetricSettingsManager TuningMetricSettings { get; }
    /// <summary>
    /// Built in the constructor over the data preparation service, dispatcher and data files.
    /// </summary>
    public ITargetSelectionManager TargetSelection { get; }
    /// <summary>
    /// Built in the constructor over the split settings.
    /// </summary>
    public ITrainingRunSettingsManager RunSettings { get; }
    /// <summary>
    /// Built in the constructor and handed every manager above, so it sees the same instances this
    /// view model exposes.
    /// </summary>
    public ITrainingExecutionController Execution { get; }

    /// <summary>
    /// Derived from the data-file selection, so OnDataFileSelected raises its change notification
    /// by hand.
    /// </summary>
    public bool ShowTargetSelection => DataFiles.HasSelectedFile;

    /// <summary>
    /// Null when no trainer is selected. OnTrainerSelected re-raises it because it depends on the
    /// selected trainer.
    /// </summary>
    public string? IterationParameterDisplayName =>
        TrainerSelection.SelectedTrainer?.Definition.IterationParameterDisplayName;

    /// <summary>
    /// True when the selected trainer's definition names an iteration parameter, and false when no
    /// trainer is selected.
    /// </summary>
    public bool SupportsIterationParameter =>
        TrainerSelection.SelectedTrainer?.Definition.IterationParameterName != null;

    /// <summary>
    /// Validates the required dependencies and fills optional ones with defaults. It then builds
    /// the local managers in dependency order and subscribes to child events. The order is memory
    /// estimate, target selection, run settings, wizard, and finally the execution controller that
    /// receives all of them. If the initial load throws, the instance disposes itself so that no
    /// subscription outlives the failed construction, and then rethrows.
    /// </summary>
    public TrainingTabViewModel(
        IAppContext appContext,
        IModelConfigService modelConfigService,
        ITrainingService trainingService,
        IModelStorageService modelStorageService,
        ITrainerRegistry trainerRegistry,
        IDispatcher dispatcher,
        IDatasetSplitSettingsManager splitSettings,
        IEarlyStoppingSettingsManager earlyStoppingSettings,
        IConfusionMatrixManager confusionMatrix,
        ITransformationSettingsManager transformationSettings,
        IOaiDataFileManager dataFiles,
        ISavedModelManager models,
        IResumableSessionManager sessions,
        ITrainerSelectionManager trainerSelection,
        ITrainingProgressTracker progress,
        ITrainingResultManager results,
        ITrainingOrchestrator orchestrator,
        IRunHistoryManager runHistory,
        IFeatureImportanceManager featureImportance,
        IResourceMonitorTracker resourceMonitor,
        IResourceMonitorService resourceMonitorService,
        IDataPreparationService dataPreparationService,
        IWindowFactory windowFactory,
        ITrainingRunDetailPresenter runDetailPresenter,
        IExperimentManagerPresenter experimentManagerPresenter,
        IDialogService dialogService,
        IGpuDeviceSettingsManager gpuSettings,
        ITuningMetricSettingsManager tuningMetricSettings,
        ITuningSessionService? tuningSessionService = null,
        IRunStore? runStore = null,
        IDeviceInfoProvider? deviceInfoProvider = null,
        IDeviceSelectionService? deviceSelectionService = null,
        ActiveVotingModelUsageQuery? isModelUsedByActiveVoting = null,
        IModelCatalog? modelCatalog = null,
        IBulkDeletionDialogs? deletionDialogs = null)
    {
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        _modelConfigService = modelConfigService ?? throw new ArgumentNullException(nameof(modelConfigService));
        _trainingService = trainingService ?? throw new ArgumentNullException(nameof(trainingService));
        _modelStorageService = modelStorageService ?? throw new ArgumentNullException(nameof(modelStorageService));
        _trainerRegistry = trainerRegistry ?? throw new ArgumentNullException(nameof(trainerRegistry));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Optional services fall back to default implementations, so callers may omit them.
        _tuningSessionService = tuningSessionService ?? new TuningSessionService();
        _runStore = runStore ?? new RunStore();
        _dataPreparationService = dataPreparationService ?? throw new ArgumentNullException(nameof(dataPreparationService));
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        _dialogService =
            dialogService
            ?? throw new ArgumentNullException(nameof(dialogService));
        // The bulk-deletion dialogs default to an adapter over the dialog service, so
        // `_dialogService` has to be assigned before this line.
        _deletionDialogs = deletionDialogs ?? new DialogServiceBulkDeletionDialogs(_dialogService);
        _deviceInfoProvider = deviceInfoProvider;
        _deviceSelectionService = deviceSelectionService;
        _isModelUsedByActiveVoting = isModelUsedByActiveVoting;
        _runDetailPresenter = runDetailPresenter ?? throw new ArgumentNullException(nameof(runDetailPresenter));
        _experimentManagerPresenter = experimentManagerPresenter ?? throw new ArgumentNullException(nameof(experimentManagerPresenter));

        // 各 Manager を DI から取得
        SplitSettings = splitSettings ?? throw new ArgumentNullException(nameof(splitSettings));
        EarlyStoppingSettings = earlyStoppingSettings ?? throw new ArgumentNullException(nameof(earlyStoppingSettings));
        ConfusionMatrix = confusionMatrix ?? throw new ArgumentNullException(nameof(confusionMatrix));
        TransformationSettings = transformationSettings ?? throw new ArgumentNullException(nameof(transformationSettings));
        DataFiles = dataFiles ?? throw new ArgumentNullException(nameof(dataFiles));
        Models = models ?? throw new ArgumentNullException(nameof(models));
        Sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        TrainerSelection = trainerSelection ?? throw new ArgumentNullException(nameof(trainerSelection));
        Progress = progress ?? throw new ArgumentNullException(nameof(progress));
        Results = results ?? throw new ArgumentNullException(nameof(results));
        Orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        RunHistory = runHistory ?? throw new ArgumentNullException(nameof(runHistory));
        FeatureImportance = featureImportance ?? throw new ArgumentNullException(nameof(featureImportance));
        ResourceMonitor = resourceMonitor ?? throw new ArgumentNullException(nameof(resourceMonitor));
        _resourceMonitorService = resourceMonitorService ?? throw new ArgumentNullException(nameof(resourceMonitorService));
        GpuSettings = gpuSettings ?? throw new ArgumentNullException(nameof(gpuSettings));
        TuningMetricSettings = tuningMetricSettings ?? throw new ArgumentNullException(nameof(tuningMetricSettings));

        //  (2) インスタンス化処理
        MemoryEstim = new MemoryEstimationManager(
            GpuSettings, TransformationSettings, SplitSettings, DataFiles);

        // TargetSelection and RunSettings have to exist before the wizard and the execution
        // controller, which take them as constructor arguments.
        TargetSelection = new TargetSelectionManager(_dataPreparationService, _dispatcher, DataFiles);
        RunSettings = new TrainingRunSettingsManager(SplitSettings);
        Wizard = new TrainingSetupWizard(DataFiles, TargetSelection, TrainerSelection, RunSettings);

        
        //  (3) TrainingExecutionController実体化
        Execution = new Components.TrainingExecutionController(
            _trainingService,
            _dialogService,
            _resourceMonitorService,
            _tuningSessionService,
            _runStore,
            _trainerRegistry,
            _modelStorageService,
            _dispatcher,
            Orchestrator,
            Progress,
            Results,
            DataFiles,
            TrainerSelection,
            TargetSelection,
            RunSettings,
            TuningMetricSettings,
            SplitSettings,
            EarlyStoppingSettings,
            GpuSettings,
            MemoryEstim,
            TransformationSettings,
            ConfusionMatrix,
            FeatureImportance,
            ResourceMonitor,
            Models,
            Sessions,
            RunHistory,
            _deviceSelectionService);
        
        // The handler posts each resource update through the dispatcher instead of applying it
        // inline.
        _resourceMonitorService.ResourceUpdated += OnResourceUpdated;
        
        // 子Manager間イベント接続
        DataFiles.FileSelected += OnDataFileSelected;
        TrainerSelection.TrainerSelected += OnTrainerSelected;
        TargetSelection.TargetSelected += OnTargetSelected;
        // Both the single model selection and the multi-selection feed the CanExecute of
        // DeleteModelCommand, so both are watched.
        Models.PropertyChanged += OnModelsPropertyChanged;
        SelectedModels.CollectionChanged += OnSelectedModelsChanged;
        // Orchestrator state changes re-evaluate the preview, back, show-result, start, resume and
        // save commands.
        Orchestrator.PropertyChanged += OnOrchestratorPropertyChanged;
        Orchestrator.TrainingStarted += OnTrainingStarted;
        Orchestrator.TrainingEnded += OnTrainingEnded;
        Sessions.PropertyChanged += OnSessionsPropertyChanged;
        Results.PropertyChanged += OnResultsPropertyChanged;
        SplitSettings.PropertyChanged += OnSplitSettingsPropertyChanged;
        GpuSettings.ParallelismChanged += OnParallelismChanged;
        
        // デバイス情報プロバイダーの初期化と設定
        if (_deviceInfoProvider != null)
        {
            // Copies the initial GPU choices into the provider.
            _deviceInfoProvider.UseGpuSelected = GpuSettings.UseGpu;
            // Mixed precision is reported as selected only together with GPU; for example, UseGpu
            // false with UseMixedPrecision true gives false.
            _deviceInfoProvider.UseMixedPrecisionSelected = GpuSettings.UseMixedPrecision && GpuSettings.UseGpu;
        }

        // モデル一覧の変更はカタログからの通知で反映する
        _ownsModelCatalog = modelCatalog is null;
        // Model list changes reach this view model through the catalog's Changed event, which
        // calls RefreshSavedModels.
        _modelCatalog = modelCatalog ?? new ModelCatalog(modelStorageService, dispatcher);
        _modelCatalog.Changed += OnModelCatalogChanged;

        try
        {
            // Starts the file and model loads. Any exception thrown synchronously here is caught
            // below.
            LoadData();
        }
        catch
        {
            // Dispose removes every subscription made above and disposes the owned components, so
            // a half-built instance stops receiving events before the exception leaves the
            // constructor.
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Runs on every trainer change, including a change to null. Each dependent panel receives the
    /// definition or null, and the commands that depend on a trainer are re-evaluated at the end.
    /// </summary>
    private void OnTrainerSelected(object? sender, TrainerItem? trainer)
    {
        OnPropertyChanged(nameof(IterationParameterDisplayName));
        OnPropertyChanged(nameof(SupportsIterationParameter));
        // Default iteration search values are pushed only when the trainer defines them; otherwise
        // this handler leaves the previous values unchanged.
        if (trainer?.Definition.DefaultIterationSearchValues != null)
        {
            TrainerSelection.SetDefaultIterations(trainer.Definition.DefaultIterationSearchValues);
        }

        // GPU設定欄のUI状態を更新
        GpuSettings.UpdateForTrainer(trainer?.Definition);

        // トレーナー選択時に評価指標の選択肢を更新
        if (trainer?.Definition != null)
        {
            // Narrows the metric choices to the trainer's task. With no trainer, the previous
            // availability is kept.
            TuningMetricSettings.UpdateTuningMetricAvailability(trainer.Definition.SupportedTask);
        }

        // 早期停止設定欄のUI状態も更新
        EarlyStoppingSettings.UpdateForTrainer(trainer?.Definition);

        ((IRelayCommand)Execution.StartTrainingCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)PreviewTransformedDataCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Maps the chosen target to a task type and rebuilds the trainer list for that task. Each
    /// trainer is marked recommended when its Id matches the registry's pick for the task. CPU
    /// runtime gating is applied, the list is published, and a default selection is made. Metric
    /// availability follows the task. For binary classification with a dataset selected, the
    /// positive-class ratio is computed in the background.
    /// </summary>
    private void OnTargetSelected(object? sender, TargetTypeItem? value)
    {
        // 目的変数が変更されたときにトレーナーリストを更新
        if (value == null)
        {
            // Trainers depend on the task type, so clearing the target clears them too and
            // disables the commands that need a trainer.
            TrainerSelection.Clear();
            ((IRelayCommand)Execution.StartTrainingCommand).NotifyCanExecuteChanged();
            ((IRelayCommand)PreviewTransformedDataCommand).NotifyCanExecuteChanged();
            return;
        }

        // Every later step in this handler uses this task type: the recommendation, the trainer
        // filter, the metric list and the binary-classification check.
        var taskType = TaskTypeHelper.GetTaskType(value.TargetType);
        var recommendedTrainer = _trainerRegistry.GetRecommended(taskType);
        var trainers = _trainerRegistry.GetByTaskType(taskType)
            .Select(trainer => new TrainerItem
            {
                Definition = trainer,
                IsRecommended = trainer.Id == recommendedTrainer?.Id
            })
            .ToList();
        // Gating runs before SetTrainers so IsEnabled is settled when the selection fallback below
        // reads it.
        TrainingExecutionController.ApplyCpuRuntimeGating(trainers);
        TrainerSelection.SetTrainers(trainers);
            
        // The fallback goes from recommended-and-enabled, to the first enabled, to the first of
        // any kind, to null for an empty list. For example, if gating disables the recommended
        // trainer, the first enabled trainer is chosen; if every trainer is disabled, the first
        // one is still selected.
        TrainerSelection.SelectedTrainer =
            TrainerSelection.AvailableTrainers
                .FirstOrDefault(t => t.IsRecommended && t.IsEnabled)
            ?? TrainerSelection.AvailableTrainers.FirstOrDefault(t => t.IsEnabled)
            ?? TrainerSelection.AvailableTrainers.FirstOrDefault();

        // 目的変数選択時に評価指標の選択肢を更新
        TuningMetricSettings.UpdateTuningMetricAvailability(taskType);

        // 分類タスクの場合、陽性クラス割合を計算する
        if (taskType == TaskType.BinaryClassification && DataFiles.HasSelectedFile)
        {
            // 設定インポートで陽性ラベル列を再現済みなら、同じ定義を保つ計算を省く
            TargetSelection.CalculatePositiveClassRatioAsync(
                value.TargetType,
                updateHandlingDefault: _importMetadata is null);
        }

        ((IRelayCommand)Execution.StartTrainingCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)PreviewTransformedDataCommand).NotifyCanExecuteChanged();
    }


    /// <summary>
    /// Each watched property refreshes one command and then returns; any other property name is
    /// ignored.
    /// </summary>
    private void OnModelsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ISavedModelManager.CanSave))
        {
            ((IRelayCommand)SaveModelCommand).NotifyCanExecuteChanged();
            return;
        }

        if (e.PropertyName == nameof(ISavedModelManager.HasTrainingResult))
        {
            ShowLastResultCommand.NotifyCanExecuteChanged();
            return;
        }

        if (e.PropertyName == nameof(ISavedModelManager.HasSelectedModel))
        {
            ((IRelayCommand)DeleteModelCommand).NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Any add, remove or clear in the multi-selection can change whether deletion is possible.
    /// </summary>
    private void OnSelectedModelsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ((IRelayCommand)DeleteModelCommand).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Both the flag and the session itself are watched, because either can change what the resume
    /// and delete commands allow.
    /// </summary>
    private void OnSessionsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IResumableSessionManager.HasSelectedSession)
            or nameof(IResumableSessionManager.SelectedSession))
        {
            ((IRelayCommand)ResumeTrainingWithConfirmationCommand).NotifyCanExecuteChanged();
            ((IRelayCommand)DeleteSessionCommand).NotifyCanExecuteChanged();
        }
    }

    private void OnOrchestratorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsTraining affects the commands that are blocked during training and the headline, which
        // reads IsTraining while in the Running phase.
        if (e.PropertyName == nameof(ITrainingOrchestrator.IsTraining))
        {
            ((IRelayCommand)PreviewTransformedDataCommand).NotifyCanExecuteChanged();
            BackToSetupCommand.NotifyCanExecuteChanged();
            ShowLastResultCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PhaseHeadlineText));
        }
        else if (e.PropertyName == nameof(ITrainingOrchestrator.IsBusy))
        {
            ((IRelayCommand)Execution.StartTrainingCommand).NotifyCanExecuteChanged();
            ((IRelayCommand)ResumeTrainingWithConfirmationCommand).NotifyCanExecuteChanged();
            ((IRelayCommand)SaveModelCommand).NotifyCanExecuteChanged();
        }
    }

    private void OnResultsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ITrainingResultManager.TrainingGraph))
        {
            // Re-raises the name on this view model so that bindings to TrainingGraph through this
            // object refresh.
            OnPropertyChanged(nameof(ITrainingResultManager.TrainingGraph));
        }
    }

    /// <summary>
    /// Starts the initial loads. Data files, resumable sessions and run history load on background
    /// tasks that are not awaited, while saved models are taken from the catalog synchronously.
    /// </summary>
    private void LoadData()
    {
        RefreshOaiDataFiles();
        RefreshSavedModels();
        _ = Task.Run(() => Execution.RefreshResumableSessionsAsync());
        _ = Task.Run(() => Execution.RefreshRunHistoryAsync());
    }

    /// <summary>
    /// Awaitable refresh for the UI. RefreshOaiDataFiles is the variant that is not awaited, used
    /// from synchronous code.
    /// </summary>
    [RelayCommand]
    public async Task RefreshOaiDataFilesAsync()
    {
        await RefreshOaiDataFilesInternalAsync();
    }

    private void RefreshOaiDataFiles()
    {
        // 非同期で実行（Fire-and-forget）
        _ = Task.Run(async () => await RefreshOaiDataFilesInternalAsync());
    }

    private async Task RefreshOaiDataFilesInternalAsync()
    {
        await DataFiles.LoadFilesAsync();
    }

    /// <summary>
    /// Pushes the catalog's current list into Models and rebuilds the multi-selection against it.
    /// Previous selections are matched by Name plus CreatedAt because the new list holds different
    /// instances, and a selection whose model is gone is dropped. For example, with A and B
    /// selected and B deleted, only the new instance of A is selected afterwards.
    /// </summary>
    private void RefreshSavedModels()
    {
        // 同一参照なら再投入しない（余計なCollectionChanged防止）
        var models = _modelCatalog.Models;
        // The same list instance means nothing changed, so re-applying it would only raise
        // needless collection change events.
        if (ReferenceEquals(models, _lastAppliedModels))
        {
            return;
        }

        _lastAppliedModels = models;
        // The snapshot is taken before Clear, which empties the collection being read.
        var previousSelections = SelectedModels.ToArray();
        Models.SetModels(models);
        SelectedModels.Clear();
        foreach (var previous in previousSelections)
        {
            // A model matches only if both its name and its creation time are equal, so a model
            // saved again under the same name later is not treated as the old selection.
            var model = models.FirstOrDefault(candidate =>
                candidate.Name == previous.Name && candidate.CreatedAt == previous.CreatedAt);
            if (model is not null)
                SelectedModels.Add(model);
        }
    }

    private void OnModelCatalogChanged(object? sender, EventArgs e)
    {
        RefreshSavedModels();
    }

    /// <summary>
    /// Resets everything derived from the previous dataset and starts loading column transformation
    /// settings for the new one. Clearing the selection instead empties the trainers,
    /// transformations, targets and memory estimate, and disables the commands that need a dataset.
    /// </summary>
    private void OnDataFileSelected(object? sender, DatasetItem? value)
    {
        OpenDatasetViewerCommand.NotifyCanExecuteChanged();
        // Runs before the null check, so clearing the selection also resets the manual parallelism
        // flag.
        GpuSettings.ResetManualParallelismFlag();

        // 世代を進め、完了した旧読み込みが現在の選択を上書きしないようにする
        var generation = unchecked(++_transformationLoadGeneration);

        // With no dataset, nothing is loaded. The generation was still advanced above, so a load
        // still running for the old file discards its result.
        if (value is null)
        {
            TrainerSelection.Clear();
            TransformationSettings.Clear();
            TargetSelection.AvailableTargetTypes.Clear();
            TargetSelection.SelectedTargetType = null;
            MemoryEstim.Clear(); // ファイル選択を解除したとき以前のファイルのメタデータを引きずらない
            OnPropertyChanged(nameof(ShowTargetSelection));
            ((IRelayCommand)Execution.StartTrainingCommand).NotifyCanExecuteChanged();
            ((IRelayCommand)PreviewTransformedDataCommand).NotifyCanExecuteChanged();
            return;
        }

        // トランスフォーム設定をクリアする
        TransformationSettings.Clear();

        // 目的変数リストをDataGranularityに応じて更新する
        TargetSelection.UpdateAvailableTargetTypes(value.DataGranularity);

        // ターゲット選択表示プロパティの変更を通知する
        OnPropertyChanged(nameof(ShowTargetSelection));

        // 設定読み込み中は読み込み済みのメタデータを使う
        var transformationLoad = _importMetadata is null
            ? LoadTransformationsFromOaiDataAsync(value.FilePath, generation)
            : LoadTransformationsFromMetadataAsync(value.FilePath, generation, _importMetadata);
        // The load task is handed to TransformationSettings rather than awaited, so this handler
        // returns while the load finishes later.
        TransformationSettings.RegisterPendingLoad(transformationLoad);
    }

    private Task LoadTransformationsFromOaiDataAsync(string filePath, int generation)
    {
        // Passing null metadata makes the shared loader read it from the file.
        return LoadTransformationsFromMetadataAsync(filePath, generation, preloadedMetadata: null);
    }

    /// <summary>
    /// Reads the metadata off the calling context when it is not supplied. On the dispatcher it
    /// then builds one TransformationItem per analysis column, restoring any saved config and
    /// otherwise choosing a default. A missing file leads to guidance and a reload of the file
    /// list. Any other failure is only logged, so the transformation list cleared by
    /// OnDataFileSelected stays empty.
    /// </summary>
    private async Task LoadTransformationsFromMetadataAsync(
        string filePath,
        int generation,
        Services.DatasetGeneration.OaiData.OaiDataMetadata? preloadedMetadata)
    {
        // Validation errors raised by individual items are shown as warnings through the dialog
        // service.
        void ShowInputError(string msg) => _dialogService.ShowWarning(msg, "入力エラー");

        try
        {
            var reader = new OaiDataReader();

            // 呼び出し元から受け取っていない場合はファイルから読み込む
            var metadata = preloadedMetadata ?? await reader.ReadMetadataAsync(filePath);

            // UIスレッドで変換設定を反映する
            _dispatcher.Invoke(() =>
            {
                // Discards the result if disposal has started or another selection happened after
                // this load began. For example, selecting file A (generation 5) and then B
                // (generation 6) makes A's late completion see 6 and return without touching any
                // settings.
                if (_settingsImportLifetime.IsCancellationRequested ||
                    generation != _transformationLoadGeneration)
                {
                    Serilog.Log.Information(
                        "[TrainingTabViewModel] 変換設定の読み込み完了時に選択世代が変わっていたため破棄します: {FilePath}",
                        filePath);
                    return;
                }

                // メモリ推定管理に最新メタデータをセット
                MemoryEstim.SetMetadata(metadata);

                // メタデータから変換設定を復元
                var transformationItems = new List<TransformationItem>();

                // Only analysis columns get items. Column info and saved config are looked up by
                // name, and either may be missing.
                foreach (var columnName in metadata.Columns.AnalysisData)
                {
                    // With no column info, the item's description and data type fall back to
                    // "string" and the default transformation type is None.
                    var columnInfo = metadata.ColumnInfos?.FirstOrDefault(c => c.Name == columnName);
                    // TryGetValue leaves existingConfig null when the column has no saved entry,
                    // so every option passed below becomes null and the type falls back to the
                    // default.
                    metadata.Transformations.TryGetValue(columnName, out var existingConfig);

                    // デフォルトの変換タイプを決定（カテゴリ型→OneHot、数値型→Standardization、その他→None）
                    var defaultType = GetDefaultTransformationType(columnInfo);

                    // TransformationItemを作成
                    var item = new TransformationItem(
                        onChanged: MemoryEstim.UpdateMemoryEstimation,
                        onValidationError: ShowInputError)
                    {
                        Name = columnName,
                        Description = columnInfo?.DataType ?? "string",
                        DataType = columnInfo?.DataType ?? "string"
                    };

                    // 復元または初期化
                    var transformType = existingConfig?.Type ?? defaultType;

                    // Passes null for each option the saved config lacks, and the column's unique
                    // value count from metadata when it is known.
                    item.InitializeFromConfig(
                        transformType,
                        existingConfig?.MinCategoryFrequency,
                        existingConfig?.MaxCategories,
                        existingConfig?.CoverageRatio,
                        columnInfo?.UniqueValueCount,
                        existingConfig?.NumberOfBits,
                        existingConfig?.BinCount,
                        existingConfig?.MissingValueStrategy);

                    // Items are collected first and published in one SetTransformations call
                    // instead of being added one at a time.
                    transformationItems.Add(item);
                }

                // TransformationManager に設定
                TransformationSettings.SetTransformations(transformationItems);

                // メモリ推定を更新
                MemoryEstim.UpdateMemoryEstimation();

                // 推奨並列度を更新
                MemoryEstim.UpdateRecommendedParallelism();
            });

            // Logged after the dispatcher step returns, including when that step discarded a stale
            // result.
            Serilog.Log.Information("[TrainingTabViewModel] {Count}件の変換設定を読み込みました",
                metadata.Columns.AnalysisData.Count);
        }
        catch (Exception ex) when (
            ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // The reload is decided on the dispatcher but awaited outside Invoke, so the UI
            // callback does not block on the asynchronous file-list load.
            var refresh = false;
            _dispatcher.Invoke(() =>
            {
                // A stale or disposed load shows no guidance and does not trigger the reload.
                if (_settingsImportLifetime.IsCancellationRequested ||
                    generation != _transformationLoadGeneration)
                {
                    return;
                }

                ShowMissingDatasetGuidance();
                refresh = true;
            });
            if (refresh)
            {
                await DataFiles.LoadFilesAsync();
            }
            Serilog.Log.Warning("[TrainingTabViewModel] 削除されたデータセットの変換設定読み込みを中断しました");
        }
        catch (Exception ex)
        {
            // The file path is masked before it is written to the log.
            Serilog.Log.Error(ex, "[TrainingTabViewModel] 変換設定の読み込みに失敗しました: {FilePath}",
                SentryPiiMasker.MaskFilePath(filePath));
        }
    }

    /// <summary>
    /// カラム情報からデフォルトの変換タイプを決定する
    /// </summary>
    private static TransformationType GetDefaultTransformationType(OaiColumnInfo? columnInfo)
    {
        // Scale type takes precedence over data type. For example, an int column with Ordinal
        // scale gets OneHot, an int column with any other scale gets Standardization, and a
        // missing column info gets None.
        if (columnInfo == null)
            return TransformationType.None;

        // カテゴリスケール（または順序スケール）の場合はOneHot
        if (columnInfo.ScaleType == ScaleType.Nominal ||
            columnInfo.ScaleType == ScaleType.Ordinal)
        {
            return TransformationType.OneHot;
        }

        // 数値データの場合はStandardization
        if (IsNumericDataType(columnInfo.DataType))
        {
            return TransformationType.Standardization;
        }

        // その他（Nominal等）はNone
        return TransformationType.None;
    }

    /// <summary>
    /// Compares case-insensitively against a fixed list of type names. For example, "Int64" and
    /// "DOUBLE" match, while "string", "bool" and any unlisted name give false.
    /// </summary>
    private static bool IsNumericDataType(string dataType)
    {
        return dataType.ToLowerInvariant() switch
        {
            "int" or "int32" or "int64" or "short" or "long" or "byte" => true,
            "float" or "double" or "single" or "decimal" => true,
            "numeric" => true,
            _ => false
        };
    }


    /// <summary>
    /// The memory estimate depends on parallelism, so it is recomputed on every parallelism change.
    /// </summary>
    private void OnParallelismChanged(object? sender, EventArgs e)
    {
        MemoryEstim.UpdateMemoryEstimation();
    }

    private void OnSplitSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only TrainRatio triggers re-estimation; other split property changes do not.
        if (e.PropertyName == nameof(IDatasetSplitSettingsManager.TrainRatio))
        {
            MemoryEstim.UpdateMemoryEstimation();
        }
    }

    /// <summary>
    /// Builds the split options and the transformation dictionary. If an open viewer has the same
    /// key, it is brought forward; otherwise the data is prepared and the viewer is replaced.
    /// Progress is reset before the work, and the finally block clears the message on every path
    /// after that point, including the early returns inside the try.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreviewTransformedData))]
    private async Task PreviewTransformedDataAsync()
    {
        var dataFile = DataFiles.SelectedFile;
        var targetTypeItem = TargetSelection.SelectedTargetType;

        // Returns before any progress change when either selection is missing at run time.
        if (dataFile is null || targetTypeItem is null)
            return;

        Progress.Reset();
        Progress.UpdateProgress(new TrainingProgress { Message = "データを準備中..." });

        try
        {
            Serilog.Log.Information("[TrainingTabViewModel] データ確認開始 - File: {File}, TargetType: {TargetType}",
                dataFile.FileName, targetTypeItem.TargetType);

            // 分割設定を作成
            var splitOptions = SplitSettings.CreateSplitOptions();
            // Invalid split settings stop the preview with a warning, before any key or
            // preparation work.
            var validationError = splitOptions.Validate();
            if (validationError is not null)
            {
                _dialogService.ShowWarning(validationError, "エラー");
                return;
            }

            // 進捗報告用IProgress
            var progressReporter = new Progress<TrainingProgress>(p => Progress.UpdateProgress(p));

            // 変換設定を辞書に変換
            var transformations = TransformationSettings.GetTransformationsDictionary();
            // The key can be null. A null key prevents window reuse, so every preview with such a
            // key prepares the data again.
            var previewKey = CreatePreviewKey(
                dataFile.FilePath,
                targetTypeItem.TargetType,
                splitOptions,
                transformations);

            // 同じ条件のウィンドウが開いていれば前面に出す
            if (_dataViewerWindow.Current is not null &&
                previewKey is not null &&
                previewKey == _dataViewerKey &&
                _dataViewerWindow.TryActivate())
            {
                Serilog.Log.Information(
                    "[TrainingTabViewModel] 同じ条件のデータ確認ウィンドウを前面に出しました - File: {File}",
                    dataFile.FileName);
                return;
            }
            
            // 前処理を実行
            var result = await _dataPreparationService.PrepareDataForPreviewAsync(
                filePath: dataFile.FilePath,
                splitOptions: splitOptions,
                targetType: targetTypeItem.TargetType,
                transformations: transformations,
                progress: progressReporter);

            if (result.IsSuccess && result.Value != null)
            {
                // The old window is closed and its key forgotten before the new content is shown.
                _dataViewerWindow.Close();
                _dataViewerKey = null;
                // If the old window is still open after Close, the new data is not shown, so the
                // stored key cannot end up describing a window with different content.
                if (_dataViewerWindow.Current is not null)
                {
                    Serilog.Log.Warning(
                        "[TrainingTabViewModel] 前のデータ確認ウィンドウを閉じられなかったため、新しい内容を表示しません");
                    return;
                }

                var data = result.Value;
                _dataViewerWindow.ShowOrActivate(
                    () => _windowFactory.CreateTransformedDataViewerWindow(data),
                    Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetShellOwner);
                // The key is stored only after the window is shown, so it describes the data just
                // displayed.
                _dataViewerKey = previewKey;

                Serilog.Log.Information(
                    "[TrainingTabViewModel] データ確認ウィンドウを表示 - Train: {Train}, Val: {Val}, Test: {Test}",
                    result.Value.TrainRowCount,
                    result.Value.ValidationRowCount,
                    result.Value.TestRowCount);
            }
            else
            {
                Serilog.Log.Warning("[TrainingTabViewModel] データ確認失敗: {Error}", result.ErrorMessage);
                _dialogService.ShowError($"データ確認に失敗しました: {result.ErrorMessage}", "エラー");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the progress area rather than in a dialog.
            Progress.UpdateProgress(new TrainingProgress { Message = "データ確認がキャンセルされました" });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[TrainingTabViewModel] データ確認中にエラーが発生しました: {FilePath}",
                SentryPiiMasker.MaskFilePath(dataFile.FilePath));
            _dialogService.ShowError($"データ確認中にエラーが発生しました: {ex.Message}", "エラー");
        }
        finally
        {
            // Clears the progress message whether the preview succeeded, failed or was cancelled.
            Progress.UpdateProgress(new TrainingProgress { Message = string.Empty });
        }
    }

    /// <summary>
    /// The file's last write time is part of the key, so changing the dataset on disk makes an
    /// otherwise identical preview prepare the data again. The listed file-system and argument
    /// exceptions yield null, and any other exception reaches the caller's general handler.
    /// </summary>
    private static string? CreatePreviewKey(
        string filePath,
        TargetType targetType,
        DatasetSplitOptions splitOptions,
        Dictionary<string, TransformationConfig> transformations)
    {
        try
        {
            var lastWriteTimeUtc = File.GetLastWriteTimeUtc(filePath);
            return TransformedDataPreviewKey.Create(
                filePath,
                lastWriteTimeUtc,
                targetType,
                splitOptions,
                transformations);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Serilog.Log.Warning(ex,
                "[TrainingTabViewModel] データ確認の条件を作れませんでした。毎回作り直します - File: {File}",
                filePath);
            return null;
        }
    }

    /// <summary>
    /// Preview needs a dataset and a target, and is blocked while training runs.
    /// </summary>
    private bool CanPreviewTransformedData() =>
        DataFiles.HasSelectedFile &&
        TargetSelection.HasSelectedTarget &&
        !Orchestrator.IsTraining;

    /// <summary>
    /// Asks for confirmation, deletes the selected session and then reloads the resumable session
    /// list so the removed session disappears.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSession))]
    private async Task DeleteSessionAsync()
    {
        var session = Sessions.SelectedSession;
        if (session is null)
        {
            return;
        }

        if (!_dialogService.Confirm($"セッション '{session.DisplaySummary}' を削除しますか？", "確認"))
        {
            return;
        }

        await _tuningSessionService.DeleteSessionAsync(session.SessionId);
        await Execution.RefreshResumableSessionsAsync();
    }

    private bool CanDeleteSession() => Sessions.HasSelectedSession;

    /// <summary>
    /// Asks for confirmation, deletes the selected run from the run store and then reloads the run
    /// history.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteRun))]
    private async Task DeleteRunAsync()
    {
        var run = RunHistory.SelectedRun;
        if (run is null)
        {
            return;
        }

        if (!_dialogService.Confirm($"Run '{run.DisplaySummary}' を削除しますか？", "確認"))
        {
            return;
        }

        await _runStore.DeleteRunAsync(run.RunId);
        await Execution.RefreshRunHistoryAsync();
    }

    private bool CanDeleteRun() => RunHistory.HasSelectedRun;

    /// <summary>
    /// Raised with the dataset path so that a subscriber can open the dataset viewer; this view
    /// model itself holds no reference to any view.
    /// </summary>
    public event Action<string>? ShowDatasetViewerRequest;

    /// <summary>
    /// Checks at run time that the file still exists. A vanished file clears the selection, shows
    /// guidance and starts a background reload of the file list instead of raising the request.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenDatasetViewer))]
    private void OpenDatasetViewer()
    {
        var selected = DataFiles.SelectedFile;
        if (selected?.FilePath is null)
            return;

        // 最後に開いてからファイルが消えた場合は閲覧しない
        if (!File.Exists(selected.FilePath))
        {
            DataFiles.SelectedFile = null;
            ShowMissingDatasetGuidance();
            RefreshOaiDataFiles();
            return;
        }

        ShowDatasetViewerRequest?.Invoke(selected.FilePath);
    }

    /// <summary>
    /// Shared by this viewer command and the transformation loader's missing-file path.
    /// </summary>
    private void ShowMissingDatasetGuidance()
    {
        _dialogService.ShowWarning(
            "選択していたデータセットが見つかりません。削除または名前が変更された可能性があります。一覧からデータセットを選び直してください。一覧に反映されない場合は「更新」を押してください。",
            "データセットを選び直してください");
    }

    private bool CanOpenDatasetViewer() => DataFiles.HasSelectedFile;

    /// <summary>
    /// Shows the detail of the selected run through the presenter; it does nothing when no run is
    /// selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowRunDetail))]
    private void ShowRunDetail()
    {
        var run = RunHistory.SelectedRun;
        if (run is null)
        {
            return;
        }

        _runDetailPresenter.Show(run);
    }

    private bool CanShowRunDetail() => RunHistory.HasSelectedRun;

    public bool IsSetupPhase => Phase == TrainingWorkflowPhase.Setup;
    public TrainingSetupWizard Wizard { get; }
    public bool IsRunningPhase => Phase == TrainingWorkflowPhase.Running;
    public bool IsResultPhase => Phase == TrainingWorkflowPhase.Result;

    /// <summary>
    /// In the Running phase the text depends on IsTraining. OnTrainingEnded stays in Running when
    /// there is no result and training was entered, so the headline then switches to the message
    /// that training did not complete.
    /// </summary>
    public string PhaseHeadlineText => Phase switch
    {
        TrainingWorkflowPhase.Running => Orchestrator.IsTraining ? "学習中" : "学習は完了しませんでした",
        TrainingWorkflowPhase.Result => "学習完了",
        _ => string.Empty
    };

    /// <summary>
    /// Returns the wizard to its confirmation step before switching back to Setup.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackToSetup))]
    private void BackToSetup()
    {
        Wizard.ReturnToConfirmation();
        Phase = TrainingWorkflowPhase.Setup;
    }

    /// <summary>
    /// Blocked during training, so the Running view cannot be left while a run is active.
    /// </summary>
    private bool CanBackToSetup() => !Orchestrator.IsTraining;

    [RelayCommand(CanExecute = nameof(CanShowLastResult))]
    private void ShowLastResult()
    {
        Phase = TrainingWorkflowPhase.Result;
    }

    /// <summary>
    /// Needs a stored training result and is blocked while training runs.
    /// </summary>
    private bool CanShowLastResult() => Models.HasTrainingResult && !Orchestrator.IsTraining;

    /// <summary>
    /// Runs synchronously on the dispatcher. Both texts are built before the phase change, so the
    /// Running view has them when it appears.
    /// </summary>
    private void OnTrainingStarted(object? sender, EventArgs e)
    {
        _dispatcher.Invoke(() =>
        {
            RunningSubjectText = BuildRunningSubjectText();
            RunningSettingsSummary = BuildRunningSettingsSummary();
            Phase = TrainingWorkflowPhase.Running;
        });
    }

    /// <summary>
    /// For a resumed session, the dataset name, target and trainer come from the session; otherwise
    /// they come from the current selections. Blank parts are dropped; for example, with no target
    /// selected the result is the dataset and trainer joined by the separator.
    /// </summary>
    private string BuildRunningSubjectText()
    {
        var session = _resumingSession;
        string?[] parts = session is null
            ? [DataFiles.SelectedFile?.ConfigName, TargetSelection.SelectedTargetType?.DisplayName, TrainerSelection.SelectedTrainer?.DisplayName]
            : [Path.GetFileNameWithoutExtension(session.OaiDataPath), TargetTypeDisplayNames.Resolve(session.EffectiveTargetType), session.TrainerDisplayName];
        return string.Join(" ／ ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Split ratios print with two decimals, so 0.7 shows as 0.70. The metric comes from the
    /// session when resuming, and auto-tuning is reported as enabled for a resume.
    /// </summary>
    private string BuildRunningSettingsSummary()
    {
        var session = _resumingSession;
        var lines = new List<string>
        {
            $"データ分割: 訓練 {SplitSettings.TrainRatio:F2} ／ 検証 {SplitSettings.ValidationRatio:F2} ／ テスト {SplitSettings.TestRatio:F2}",
            "時系列分割: " + (SplitSettings.UseTimeSeriesSplit ? "あり" : "なし")
        };
        if (session is null)
        {
            lines.Add("評価指標: " + (TuningMetricSettings.SelectedTuningMetric?.DisplayName ?? "-"));
            lines.Add("ハイパーパラメータ自動チューニング: " + (RunSettings.EnableAutoTuning ? "有効" : "無効"));
        }
        else
        {
            lines.Add("評価指標: " + (string.IsNullOrWhiteSpace(session.MetricName) ? "-" : session.MetricName));
            lines.Add("ハイパーパラメータ自動チューニング: 有効（中断したセッションの再開）");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Moves to Result when a result exists. It returns to Setup when training was never entered.
    /// Otherwise it stays in the current phase, which lets the headline show that training did not
    /// complete.
    /// </summary>
    private void OnTrainingEnded(object? sender, EventArgs e)
    {
        _dispatcher.Invoke(() =>
        {
            if (Models.HasTrainingResult)
            {
                Phase = TrainingWorkflowPhase.Result;
            }
            else if (!Orchestrator.HasEnteredTraining)
            {
                Phase = TrainingWorkflowPhase.Setup;
            }
        });
    }

    /// <summary>
    /// Runs in this order: capability check, exclusive entry, confirmation, then the resume itself
    /// with the held entry. The entry is disposed when the method exits, including after a declined
    /// confirmation or a busy warning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResumeTrainingWithConfirmation))]
    private async Task ResumeTrainingWithConfirmationAsync()
    {
        if (!Execution.CanResumeTraining())
        {
            return;
        }

        // Entry is taken before the dialog, so no other exclusive operation can start while the
        // user is deciding.
        using var entry = Orchestrator.TryEnter("学習の再開");
        if (entry is null)
        {
            _dialogService.ShowWarning(
                Orchestrator.DescribeBusyReason(), "再開できません");
            return;
        }
        if (!_dialogService.Confirm(BuildResumeConfirmationMessage(Models.HasTrainingResult), "確認"))
        {
            return;
        }

        // Stored before the await so that OnTrainingStarted, raised during the resume, describes
        // this session; it is cleared in the finally block even if resuming throws.
        _resumingSession = Sessions.SelectedSession;
        try
        {
            await Execution.ResumeTrainingAsync(entry);
        }
        finally
        {
            _resumingSession = null;
        }
    }

    /// <summary>
    /// Lists which settings come from the session and which come from the current page. When an
    /// unsaved result exists, it adds a warning that the result can no longer be saved.
    /// </summary>
    private static string BuildResumeConfirmationMessage(bool hasUnsavedResult)
    {
        var message =
            "中断したセッションから学習を再開します。" + Environment.NewLine + Environment.NewLine +
            "・トレーナー・目的変数・評価指標・終了条件は、セッションに保存された内容が使われます" + Environment.NewLine +
            "・データ分割・学習シード・特徴量重要度は、学習ページの現在の設定が使われます" + Environment.NewLine +
            "・データ内容・分割・学習シードや計算方法が中断時と異なる場合は、以前の試行を引き継いだ再開はできません";
        if (hasUnsavedResult)
        {
            message += Environment.NewLine + Environment.NewLine +
                       "まだ保存していない学習結果は、保存できなくなります。";
        }

        return message + Environment.NewLine + Environment.NewLine + "再開しますか？";
    }

    private bool CanResumeTrainingWithConfirmation() => Execution.CanResumeTraining();

    [RelayCommand]
    private void OpenExperimentManager() => _experimentManagerPresenter.Show(this);

    /// <summary>
    /// Saves the last result under the entered name while holding exclusive entry. On success it
    /// refreshes the model list, clears the result and returns to Setup; on failure it shows the
    /// error and keeps the result.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveModel))]
    private async Task SaveModelAsync()
    {
        var result = Results.LastResult;
        // Nothing is saved unless the result has both a model and its schema.
        if (result?.Model == null || result.Schema == null)
        {
            return;
        }

        using var entry = Orchestrator.TryEnter("モデルの保存");
        if (entry is null)
        {
            _dialogService.ShowWarning(
                Orchestrator.DescribeBusyReason(), "保存できません");
            return;
        }

        var modelName = Models.ModelSaveName;
        if (string.IsNullOrWhiteSpace(modelName))
        {
            _dialogService.ShowWarning("モデル名を入力してください。", "エラー");
            return;
        }

        // The name is checked for availability before any file is written.
        if (!_modelStorageService.IsModelNameAvailable(modelName))
        {
            _dialogService.ShowWarning("このモデル名は既に使用されています。別の名前を入力してください。", "エラー");
            return;
        }

        // The trainer display name comes from the current selection and is empty when no trainer
        // is selected; every other field comes from the result.
        var modelInfo = new SavedModelInfo
        {
            Name = modelName,
            TrainerId = result.TrainerId,
            TrainerDisplayName = TrainerSelection.SelectedTrainer?.Definition.DisplayName ?? "",
            TaskType = result.TaskType,
            TargetType = result.TargetType,
            ScoreDirection = result.ScoreDirection,
            ModelConfigName = result.ModelConfigName,
            FeatureColumns = result.FeatureColumns,
            LabelColumn = result.LabelColumnName,
            Parameters = result.FinalParameters,
            ValidationMetrics = result.ValidationMetrics,
            TestMetrics = result.TestMetrics,
            FeatureImportance = result.FeatureImportance,
            TrainingTime = result.TrainingTime,
            TrainingFilter = result.TrainingFilter,
            CatalogVersion = result.CatalogVersion,
            DatasetHash = result.DatasetHash,
            Seed = result.Seed,
            TrainingDataEndDate = result.TrainingDataEndDate,
            DerivedFeatures = result.DerivedFeatures,
            ImportedFeatures = result.ImportedFeatures,
        };

        // TransformationStatsも渡す
        var mlContext = new MLContext();
        // Transformation statistics are passed along with the model, schema and metadata.
        var saveResult = await _modelStorageService.SaveModelAutoAsync(
            mlContext,
            result.Model,
            result.Schema,
            modelInfo,
            result.TransformationStats);

        if (saveResult.IsSuccess)
        {
            _dialogService.ShowInfo($"モデル '{modelName}' を保存しました。", "保存完了");
            RefreshSavedModels();
            // The result is cleared only after a successful save, so a failed save keeps it for
            // another try.
            Models.ClearResult();
            Results.Clear();
            Phase = TrainingWorkflowPhase.Setup;
        }
        else
        {
            _dialogService.ShowError($"モデルの保存に失敗しました: {saveResult.ErrorMessage}", "エラー");
        }
    }

    private bool CanSaveModel() => Models.CanSave && !Orchestrator.IsBusy;

    /// <summary>
    /// Deletes every name in the multi-selection, or the single selected model when the
    /// multi-selection is empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteModel))]
    private async Task DeleteModelAsync()
    {
        var names = SelectedModels.Count > 0
            ? SelectedModels.Select(model => model.Name)
            : Models.SelectedModel is { } selectedModel
                ? new[] { selectedModel.Name }
                : Array.Empty<string>();
        // Duplicates are removed ignoring case; for example, "ModelA" and "modela" become one
        // entry.
        var targetNames = names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (targetNames.Length == 0)
        {
            return;
        }

        // Names used by active voting are listed in the confirmation message, which warns that
        // voting stops when they are deleted.
        var usedByAutoVoting = targetNames
            .Where(name => _isModelUsedByActiveVoting?.Invoke(name) == true)
            .ToArray();
        var message = "モデル内に保存されている成績実績も削除されます。\n";
        if (usedByAutoVoting.Length > 0)
        {
            message += "次のモデルは自動投票で使用中です。\n"
                       + string.Join("\n", usedByAutoVoting.Select(name => "・" + name))
                       + "\n削除すると自動投票（半自動 / 全自動）は終了します。\n";
        }

        if (!_deletionDialogs.Confirm(BulkDeletionMessages.Confirmation("モデル", targetNames, message)))
        {
            return;
        }

        try
        {
            // The list is refreshed before results are shown, so it reflects a partial success.
            // Only names reported as deleted are removed from the multi-selection, and failed ones
            // stay selected.
            var results = await _modelStorageService.DeleteModelsAsync(targetNames);
            RefreshSavedModels();
            var deleted = results.Where(item => item.Result.IsSuccess)
                                 .Select(item => item.Name)
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var model in SelectedModels.Where(model => deleted.Contains(model.Name)).ToArray())
            {
                SelectedModels.Remove(model);
            }
            _deletionDialogs.ShowResults(results);
        }
        catch (Exception ex)
        {
            // A failure of the whole call is logged, and the user is told to check which models
            // remain.
            Serilog.Log.Error(ex, "[TrainingTabViewModel] モデルの一括削除を完了できませんでした");
            _dialogService.ShowError(
                "削除処理を完了できませんでした。実験管理を開き直し、残っているモデルを確認してください。",
                "削除エラー");
        }
    }

    /// <summary>
    /// Deletion is possible with either a multi-selection or a single selected model.
    /// </summary>
    private bool CanDeleteModel() => SelectedModels.Count > 0 || Models.HasSelectedModel;

    /// <summary>
    /// Posts each update to the dispatcher with BeginInvoke, so the service's caller does not wait
    /// for the UI.
    /// </summary>
    private void OnResourceUpdated(object? sender, GalreMex.Services.Training.Monitoring.Models.ResourceUsageInfo info)
    {
        _dispatcher.BeginInvoke(() =>
        {
            ResourceMonitor.UpdateResource(info);
        });
    }

    public void Dispose()
    {
        // Cancelling first lets in-flight imports and loads see disposal before their handlers are
        // detached.
        _settingsImportLifetime.Cancel();
        (DataFiles as IDisposable)?.Dispose();
        // Each window close is wrapped separately, so one failure does not stop the unsubscription
        // and disposal that follow.
        try
        {
            _experimentManagerPresenter.Close(this);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[TrainingTabViewModel] 実験管理ウィンドウのクローズに失敗");
        }
        try
        {
            _dataViewerWindow.Close();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[TrainingTabViewModel] データ確認ウィンドウのクローズに失敗");
        }
        _dataViewerKey = null;
        DataFiles.FileSelected -= OnDataFileSelected;
        TrainerSelection.TrainerSelected -= OnTrainerSelected;
        TargetSelection.TargetSelected -= OnTargetSelected;
        Models.PropertyChanged -= OnModelsPropertyChanged;
        SelectedModels.CollectionChanged -= OnSelectedModelsChanged;
        Orchestrator.PropertyChanged -= OnOrchestratorPropertyChanged;
        Orchestrator.TrainingStarted -= OnTrainingStarted;
        Orchestrator.TrainingEnded -= OnTrainingEnded;
        Results.PropertyChanged -= OnResultsPropertyChanged;
        SplitSettings.PropertyChanged -= OnSplitSettingsPropertyChanged;
        Sessions.PropertyChanged -= OnSessionsPropertyChanged;
        GpuSettings.ParallelismChanged -= OnParallelismChanged;
        _resourceMonitorService.ResourceUpdated -= OnResourceUpdated;
        _modelCatalog.Changed -= OnModelCatalogChanged;
        Wizard.Dispose();
        TargetSelection.Dispose();
        _resourceMonitorService.Dispose();
        Orchestrator.Dispose();
        (Results as IDisposable)?.Dispose();
        (FeatureImportance as IDisposable)?.Dispose();
        // The catalog is disposed only when this instance created it.
        if (_ownsModelCatalog)
        {
            (_modelCatalog as IDisposable)?.Dispose();
        }
        Serilog.Log.Debug("[TrainingTabViewModel] Disposed");
    }

    /// <summary>
    /// A new transfer object is built over the current managers on each access.
    /// </summary>
    private TrainingSettingsTransfer SettingsTransfer => new(
        SplitSettings,
        RunSettings,
        TargetSelection,
        TrainerSelection,
        EarlyStoppingSettings,
        TuningMetricSettings,
        GpuSettings,
        TransformationSettings);

    /// <summary>
    /// Validates every part of a run's saved setup against the dataset on disk and the current
    /// environment before touching any editor state. Only then does it confirm, cancel a running
    /// training if needed, select the dataset, target and trainer, and apply the rest. The settings
    /// are copied first, so applying them cannot change the stored run.
    /// </summary>
    [RelayCommand]
    private async Task LoadRunSettingsAsync()
    {
        var run = RunHistory.SelectedRun;
        // Skips when no run is selected, an import is already running, or disposal has started.
        if (run is null || IsLoadingRunSettings ||
            _settingsImportLifetime.IsCancellationRequested)
        {
            return;
        }
        var datasetPath = run.OaiDataPath;
        var settings = run.SetupSettings?.Copy();
        IsLoadingRunSettings = true;
        try
        {
            if (!File.Exists(datasetPath))
            {
                _dialogService.ShowWarning("この実験で使ったデータセットが見つかりません。元の場所へ戻してから読み込んでください。", "設定を読み込めません");
                return;
            }
            // Only version 1 of the saved setup can be read back.
            if (settings is null || settings.Version != 1)
            {
                _dialogService.ShowWarning("この実験には、読み戻せる設定一式が保存されていません。実験の詳細を参照して設定してください。", "設定を読み込めません");
                return;
            }

            await using var reader = new OaiDataReader();
            var metadata = await reader.ReadMetadataAsync(datasetPath);
            // Disposal may happen during the metadata read; the method stops here if it did.
            if (_settingsImportLifetime.IsCancellationRequested)
            {
                return;
            }

            // The trainer must exist and support the task derived from the saved target.
            var trainer = _trainerRegistry.GetById(settings.TrainerId);
            if (trainer is null ||
                trainer.SupportedTask != TaskTypeHelper.GetTaskType(settings.TargetType))
            {
                _dialogService.ShowWarning("この実験の学習方法を利用できません。必要なトレーナーが導入されているか確認してください。", "設定を読み込めません");
                return;
            }
            // A temporary manager works out which targets this dataset's granularity offers
            // without changing the visible target list, and is disposed by using.
            using var candidateTargets = new TargetSelectionManager(
                _dataPreparationService, _dispatcher, DataFiles);
            candidateTargets.UpdateAvailableTargetTypes(metadata.DataGranularity);
            // Gating a one-item list shows whether the saved trainer can run on the current CPU
            // runtime.
            var trainerItems = new List<TrainerItem> { new() { Definition = trainer } };
            TrainingExecutionController.ApplyCpuRuntimeGating(trainerItems);
            var targetExists = candidateTargets.AvailableTargetTypes.Any(target => target.TargetType == settings.TargetType);
            var metricExists = TuningMetricSettings.TuningMetricTypes.Any(metric =>
                metric.Type == settings.MetricType && metric.SupportsTaskType(trainer.SupportedTask));
            // A betting strategy is required only for the ReturnRate metric, and must then exist
            // among the available strategies.
            var bettingStrategyExists = settings.MetricType != TuningMetricType.ReturnRate ||
                TuningMetricSettings.AvailableBettingStrategies.Any(strategy => strategy.StrategyId == settings.BettingStrategyId);
            // The saved transformation keys must equal the analysis columns exactly under ordinal
            // comparison, and no value may be null. For example, saved keys {a, b} against columns
            // {a, b, c} fail SetEquals.
            var transformationsFitDataset = settings.Transformations is not null &&
                settings.Transformations.Keys.ToHashSet(StringComparer.Ordinal)
                    .SetEquals(metadata.Columns.AnalysisData) &&
                !settings.Transformations.Any(pair => pair.Value is null || !metadata.Columns.AnalysisData.Contains(pair.Key)) &&
                new DatasetSplitOptions
                {
                    // The split ratios and seed must pass the same validation as a live split, and
                    // both ratios must be finite numbers.
                    TrainRatio = settings.TrainRatio,
                    ValidationRatio = settings.ValidationRatio,
                    RandomSeed = settings.RandomSeed
                }.Validate() is null &&
                float.IsFinite(settings.TrainRatio) && float.IsFinite(settings.ValidationRatio);
            // Any failed check shows a single general warning, and nothing has been changed at
            // this point.
            if (!trainerItems[0].IsEnabled || !targetExists || !metricExists ||
                !bettingStrategyExists || !transformationsFitDataset)
            {
                _dialogService.ShowWarning(
                    "保存された設定を現在のデータセットや実行環境で利用できません。データの内容と学習ランタイムを確認してください。",
                    "設定を読み込めません");
                return;
            }

            // While training runs, the user confirms cancelling it first. The second confirmation
            // below is skipped in that case because this prompt already covers it.
            var confirmedDuringTraining = Orchestrator.IsTraining;
            if (confirmedDuringTraining)
            {
                if (!_dialogService.Confirm("実行中の学習を中止し、この実験の設定を読み込みます。編集中の設定は置き換わります。続けますか？", "設定の読み込み"))
                {
                    return;
                }

                // Waits until the orchestrator is no longer busy, so TryEnter below can succeed.
                await CancelTrainingAndWaitForIdleAsync(_settingsImportLifetime.Token);
            }
            if (_settingsImportLifetime.IsCancellationRequested)
            {
                return;
            }
            // Exclusive entry is held for the rest of the import, so no training or save can start
            // while selections are replaced.
            using var entry = Orchestrator.TryEnter("実験設定の読み込み");
            if (entry is null)
            {
                _dialogService.ShowWarning(Orchestrator.DescribeBusyReason(), "設定を読み込めません");
                return;
            }
            if (!confirmedDuringTraining && !_dialogService.Confirm(
                    "この実験の設定を読み込み、編集中の設定を置き換えます。学習は開始しません。続けますか？",
                    "設定の読み込み"))
            {
                return;
            }
            if (_settingsImportLifetime.IsCancellationRequested)
            {
                return;
            }

            // Set before the selection changes so OnDataFileSelected and OnTargetSelected use this
            // metadata, and cleared in the finally block even if applying throws.
            _importMetadata = metadata;
            try
            {
                // Clearing first makes the assignment below a change from null.
                DataFiles.SelectedFile = null;
                var item = DatasetItem.FromFileAndMetadata(datasetPath, metadata);
                // The dataset is matched by path ignoring case. If it is missing it is added, and
                // if it is present it is replaced with an item built from the fresh metadata.
                if (!DataFiles.AvailableFiles.Any(x =>
                        string.Equals(x.FilePath, datasetPath, StringComparison.OrdinalIgnoreCase)))
                {
                    DataFiles.AvailableFiles.Add(item);
                }
                else
                {
                    var index = DataFiles.AvailableFiles.IndexOf(DataFiles.AvailableFiles.First(x =>
                        string.Equals(x.FilePath, datasetPath, StringComparison.OrdinalIgnoreCase)));
                    DataFiles.AvailableFiles[index] = item;
                }

                DataFiles.SelectedFile = item;
                // These lookups rely on OnDataFileSelected and OnTargetSelected having filled the
                // target and trainer lists synchronously during the assignments above. The earlier
                // checks validated the same target and trainer.
                TargetSelection.SelectedTargetType = TargetSelection.AvailableTargetTypes
                    .First(x => x.TargetType == settings.TargetType);
                TrainerSelection.SelectedTrainer = TrainerSelection.AvailableTrainers
                    .First(x => x.Definition.Id == settings.TrainerId);
                // The remaining settings are applied after the target and trainer, whose handlers
                // reset the dependent panels.
                SettingsTransfer.Apply(settings);
                Wizard.ReturnToConfirmation();
                Phase = TrainingWorkflowPhase.Setup;
            }
            finally
            {
                _importMetadata = null;
            }

            // If the run used GPU but GPU is off after applying, the user is told that CPU was
            // selected.
            if (settings.UseGpu && !GpuSettings.UseGpu)
            {
                _dialogService.ShowWarning("保存時のGPUを利用できないため、CPUを選択しました。学習方法のステップで実行デバイスを確認してください。", "実行デバイスを変更しました");
            }
        }
        catch (OperationCanceledException) when (_settingsImportLifetime.IsCancellationRequested)
        {
            // Cancellation caused by disposal ends the import silently.
            return;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[TrainingTabViewModel] 実験設定の読み込みに失敗");
            // No dialog is shown once disposal has started.
            if (!_settingsImportLifetime.IsCancellationRequested)
            {
                _dialogService.ShowWarning("実験設定を読み込めませんでした。データセットが破損していないか、読み取り可能か確認してください。", "設定の読み込みに失敗しました");
            }
        }
        finally
        {
            // Clears the reentry guard on every exit path, including early returns and exceptions.
            IsLoadingRunSettings = false;
        }
    }

    /// <summary>
    /// Cancels training and waits until the orchestrator reports it is not busy. Disposal cancels
    /// the token, which ends the wait by cancelling the task.
    /// </summary>
    private async Task CancelTrainingAndWaitForIdleAsync(CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // PropertyChanged handler that completes the task.
        var completed = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void OnOrchestratorStateChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!Orchestrator.IsBusy)
            {
                completed.TrySetResult();
            }
        }

        // Subscribes before triggering cancellation, so a quick change to idle is not missed.
        Orchestrator.PropertyChanged += OnOrchestratorStateChanged;
        try
        {
            using var registration = cancellationToken.Register(() =>
                completed.TrySetCanceled(cancellationToken));
            if (Orchestrator.IsTraining)
            {
                Execution.CancelTrainingCommand.Execute(null);
            }
            // Covers an orchestrator that is already idle, which would raise no further property
            // change.
            if (!Orchestrator.IsBusy)
            {
                completed.TrySetResult();
            }
            await completed.Task;
        }
        finally
        {
            // The temporary handler is removed whether the wait completes or is cancelled.
            Orchestrator.PropertyChanged -= OnOrchestratorStateChanged;
        }
    }
}
