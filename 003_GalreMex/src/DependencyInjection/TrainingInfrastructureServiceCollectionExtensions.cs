/*
 * Registers the training services and training view-model components, after first checking that a
 * backtest service is already in the collection. The infrastructure services are singletons, so
 * every consumer in the container shares one instance. The view-model components are transient, so
 * each consumer gets its own. The tuning metric factory and the execution service are built by
 * explicit lambdas that pull their dependencies from the provider when they are first resolved.
 * AddBacktest() must be called before this method, because the guard inspects the descriptors
 * already added.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalreMex.Services.Backtest;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.Training;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.Services.Training.Effectiveness;
using GalreMex.Services.Training.Evaluation;
using GalreMex.Services.Training.Execution;
using GalreMex.Services.Training.Monitoring;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Tuning;
using GalreMex.Services.TrackRecord;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.Training.Components;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.DependencyInjection;

/// <summary>
/// 学習インフラ層(Trainer / DatasetGeneration / ModelConfig / Training* / Tuning*)と
/// 関連する学習 VM コンポーネントの DI 登録拡張。
/// </summary>
public static class TrainingInfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// 学習インフラ層と学習 VM コンポーネントを登録する。
    /// 呼び出し前に <c>AddBacktest()</c> 済みであること(<see cref="TuningMetricFactory"/> が <see cref="IBacktestService"/> に依存)。
    /// </summary>
    public static IServiceCollection AddTrainingInfrastructure(this IServiceCollection services)
    {
        // The guard only scans descriptors added so far, so AddBacktest() must come earlier in the
        // collection even though the container itself resolves in any order. Failing here turns a
        // later resolution error into a startup error.
        if (!services.Any(d => d.ServiceType == typeof(IBacktestService)))
        {
            throw new InvalidOperationException(
                "AddTrainingInfrastructure() を呼ぶ前に AddBacktest() を呼んでください。" +
                "TuningMetricFactory は IBacktestService に依存します。");
        }

        services.AddSingleton<IDeviceSelectionService, DeviceSelectionService>();
        services.AddSingleton<IModelConfigService, ModelConfigService>();
        services.AddSingleton<IDatasetGenerationService, DatasetGenerationService>();
        services.AddSingleton<IHyperparameterTuner, GridSearchTuner>();
        services.AddSingleton<ITuningSessionService, TuningSessionService>();
        services.AddSingleton<IRunStore, RunStore>();
        services.AddSingleton<IDataPreparationService, DataPreparationService>();
        services.AddSingleton<ITrainingEvaluationService, TrainingEvaluationService>();
        services.AddSingleton<ITrainingService, TrainingService>();
        services.AddSingleton<IModelStorageService, ModelStorageService>();
        services.AddSingleton<IModelCatalog, ModelCatalog>();
        services.AddSingleton<ITrackRecordStore, TrackRecordStore>();
        services.AddSingleton<IFeatureEffectivenessService, FeatureEffectivenessService>();
        // IBacktestService is resolved when this factory first runs, which is why the guard above
        // requires that registration.
        services.AddSingleton<ITuningMetricFactory>(sp => new TuningMetricFactory(
            sp.GetRequiredService<IBacktestService>()));
        // The execution service receives whichever IHyperparameterTuner was registered last. Given
        // the registrations above, that is the GridSearchTuner singleton, shared with any other
        // consumer of the tuner.
        services.AddSingleton<ITrainingExecutionService>(sp => new TrainingExecutionService(
            sp.GetRequiredService<IHyperparameterTuner>(),
            sp.GetRequiredService<ITuningMetricFactory>()));

        // 学習 VM コンポーネント
        services.AddTransient<IDatasetSplitSettingsManager, DatasetSplitSettingsManager>();
        services.AddTransient<IEarlyStoppingSettingsManager, EarlyStoppingSettingsManager>();
        services.AddTransient<IConfusionMatrixManager, ConfusionMatrixManager>();
        services.AddTransient<ITransformationSettingsManager, TransformationSettingsManager>();
        // The dispatcher is required, but the dataset directory manager is fetched with
        // GetService, so it is null when no IDatasetDirectoryManager is registered. AddUiServices
        // supplies one as a singleton.
        services.AddTransient<IOaiDataFileManager>(sp => new OaiDataFileManager(
            sp.GetRequiredService<Nordatra.WpfFoundation.Threading.IDispatcher>(),
            sp.GetService<GalreMex.ViewModels.Dataset.IDatasetDirectoryManager>()));
        services.AddTransient<ISavedModelManager, SavedModelManager>();
        services.AddTransient<IResumableSessionManager, ResumableSessionManager>();
        services.AddTransient<ITrainerSelectionManager, TrainerSelectionManager>();
        services.AddTransient<ITrainingProgressTracker, TrainingProgressTracker>();
        // TryAddSingleton leaves any existing Func<string, TrainingGraphViewModel> in place. Each
        // call of the delegate builds a new view model, passing the metric string as an explicit
        // constructor argument and resolving the remaining parameters from the provider.
        services.TryAddSingleton<Func<string, TrainingGraphViewModel>>(sp => metric =>
            ActivatorUtilities.CreateInstance<TrainingGraphViewModel>(sp, metric));
        services.AddTransient<ITrainingResultManager, TrainingResultManager>();
        services.AddTransient<ITrainingOrchestrator, TrainingOrchestrator>();
        services.AddTransient<IRunHistoryManager, RunHistoryManager>();
        services.AddTransient<IFeatureImportanceManager, FeatureImportanceManager>();
        services.AddTransient<IResourceMonitorTracker, ResourceMonitorTracker>();
        services.AddTransient<IResourceMonitorService, ResourceMonitorService>();
        services.AddTransient<IGpuDeviceSettingsManager, GpuDeviceSettingsManager>();
        services.AddTransient<ITuningMetricSettingsManager, TuningMetricSettingsManager>();

        // Returns the same collection so that calls can be chained.
        return services;
    }
}
