/*
 * Registers the UI layer: dispatcher, background runner, dialog and window services, factory
 * delegates for view models that need a runtime argument, the JV-Link settings and error-prompt
 * chain, dataset management, feedback and announcement clients, and the main window with its
 * dialogs and view models. The lambdas resolve their dependencies only when a service is first
 * requested, so the order of registrations in this method does not matter. The TryAdd calls keep
 * any registration that is already present. AppSettings, IAppContext, JvLinkCoreClient and
 * IDatasetGenerationService are resolved here but not registered by this method, and the
 * GetRequiredService lookups throw if they are absent.
 */
using System.Windows;
using System.Net.Http;
using JvLinkWrapper.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalreMex.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.Backtest;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Settings;
using GalreMex.Services.Training;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Dataset;
using GalreMex.ViewModels.FeatureList;
using GalreMex.ViewModels.Feedback;
using GalreMex.ViewModels.TransformedData;
using GalreMex.ViewModels.TransformedData.Components;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.Wizard;
using GalreMex.Views;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using Nordatra.WpfFoundation.ViewModels;
using Nordatra.WpfFoundation.Views;

namespace GalreMex.DependencyInjection;

/// <summary>
/// UI 層のシングルトンサービス、ウィンドウ、ViewModel の DI 登録拡張。
/// </summary>
/// <remarks>
/// 学習系 VM / 学習インフラのサービス登録は <see cref="TrainingInfrastructureServiceCollectionExtensions"/> 側にある。
/// </remarks>
public static class UiServiceCollectionExtensions
{
    /// <summary>
    /// UI 層のサービス、ウィンドウ、ViewModel を登録する。
    /// </summary>
    public static IServiceCollection AddUiServices(this IServiceCollection services)
    {
        services.AddJvLinkAvailability();
        services.AddSingleton<IDispatcher, WpfDispatcher>();
        services.AddSingleton<IBackgroundWorkRunner, ThreadPoolBackgroundWorkRunner>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IBulkDeletionDialogs, BulkDeletionDialogs>();
        services.AddSingleton<IAppRestartService, AppRestartService>();
        services.AddSingleton<IWindowFactory>(sp => new WindowFactory(sp));

        // ファクトリ: 進捗ウィンドウ
        services.AddSingleton<Func<ProgressWindowViewModel>>(sp => () =>
            ActivatorUtilities.CreateInstance<ProgressWindowViewModel>(sp));

        // ファクトリ: データセットビューア
        services.AddSingleton<Func<string, DatasetViewerViewModel>>(sp => filePath =>
            ActivatorUtilities.CreateInstance<DatasetViewerViewModel>(sp, filePath));

        // ファクトリ: ウィザード
        services.AddSingleton<Func<ModelConfig, WizardViewModel>>(sp => config =>
            ActivatorUtilities.CreateInstance<WizardViewModel>(sp, config));

        // ファクトリ: 変換済みデータビューア
        services.AddSingleton<Func<TransformedDataViewerViewModel>>(sp => () =>
            ActivatorUtilities.CreateInstance<TransformedDataViewerViewModel>(sp));

        // TryAdd registrations are skipped when the service type already has a descriptor, so an
        // earlier registration of these managers takes precedence.
        services.TryAddTransient<DataTableManager>();
        services.TryAddTransient<ColumnStatsManager>();
        // Each call of this singleton delegate builds a new DistributionGraphManager with
        // ActivatorUtilities, resolving its constructor parameters from the provider captured at
        // registration.
        services.TryAddSingleton<Func<DistributionGraphManager>>(sp => () =>
            ActivatorUtilities.CreateInstance<DistributionGraphManager>(sp));

        services.AddSingleton<IBacktestStrategyDialogPresenter, BacktestStrategyDialogPresenter>();
        services.AddSingleton<ITrainingRunDetailPresenter, TrainingRunDetailPresenter>();
        services.AddSingleton<IExperimentManagerPresenter, ExperimentManagerPresenter>();

        // ウィザード用: ステップ VM ファクトリ
        services.AddTransient<IWizardStepViewModelFactory, WizardStepViewModelFactory>();

        // Unlike DialogCoordinator below, this store uses GetService, so it is constructed with a
        // null settings object or context if either has no registration.
        services.AddSingleton<IModelSelectionStore>(sp =>
            new UserSettingsModelSelectionStore(
                sp.GetService<AppSettings>(),
                sp.GetService<IAppContext>()));
        // OwnerWindowResolver.Resolve is passed as a delegate, not as a resolved service.
        // IJvLinkErrorPrompt is registered further down, which works because this lambda only runs
        // at resolution.
        services.AddSingleton<IDialogCoordinator>(sp => new DialogCoordinator(
            sp.GetRequiredService<IWindowFactory>(),
            OwnerWindowResolver.Resolve,
            sp.GetRequiredService<IAppContext>(),
            sp.GetRequiredService<AppSettings>(),
            sp.GetRequiredService<IJvLinkErrorPrompt>()));

        // The launcher, presenter and prompt form a chain: the prompt wraps the presenter, and the
        // presenter uses the launcher together with the dialog service.
        services.AddSingleton<IJvLinkSettingsLauncher>(sp =>
        {
            var jvLinkCoreClient = sp.GetRequiredService<JvLinkCoreClient>();
            // The client is resolved once, when the launcher is built, but OpenJvLinkSettingsAsync
            // runs only when the launcher invokes the delegate.
            return new JvLinkSettingsLauncher(() => jvLinkCoreClient.OpenJvLinkSettingsAsync());
        });
        services.AddSingleton<IJvLinkErrorPresenter>(sp => new WpfJvLinkErrorPresenter(
            sp.GetRequiredService<IJvLinkSettingsLauncher>(),
            sp.GetRequiredService<IDialogService>()));
        services.AddSingleton<IJvLinkErrorPrompt>(sp =>
            new JvLinkErrorPrompt(sp.GetRequiredService<IJvLinkErrorPresenter>()));

        services.AddTransient<IDatasetListManager, DatasetListManager>();
        // The watcher is transient, so each DatasetGenerationManager gets its own watcher, while
        // the directory manager below is one shared instance.
        services.AddTransient<IDatasetFileWatcher>(sp => new DatasetFileWatcher(
            sp.GetRequiredService<IDispatcher>()));
        services.AddSingleton<IDatasetDirectoryManager>(sp => new DatasetDirectoryManager(
            sp.GetRequiredService<IAppContext>(),
            sp.GetRequiredService<AppSettings>()));
        services.AddTransient<IDatasetLogService, DatasetLogService>();

        // This is registered under its concrete type. Its boolean argument is fixed to true for
        // every instance built here, and each instance gets fresh transient list, watcher and log
        // dependencies.
        services.AddTransient(sp => new DatasetGenerationManager(
            sp.GetRequiredService<IDatasetGenerationService>(),
            sp.GetRequiredService<IDatasetListManager>(),
            sp.GetRequiredService<IDatasetFileWatcher>(),
            sp.GetRequiredService<IDatasetDirectoryManager>(),
            sp.GetRequiredService<IDatasetLogService>(),
            true,
            sp.GetRequiredService<IDialogService>(),
            sp.GetRequiredService<IBulkDeletionDialogs>()));

        services.AddSingleton<IFeedbackService>(sp =>
        {
            var appContext = sp.GetRequiredService<IAppContext>();
            var appSettings = sp.GetRequiredService<AppSettings>();
            // The version string joins the display name and the version with one space. Because
            // the service is a singleton, this string and the feedback URL are read only once, at
            // first resolution.
            var appVersion = $"{appContext.DisplayName} {appContext.Version}";
            return new FeedbackService(
                appSettings.Feedback.GasWebAppUrl,
                appVersion,
                "GalreMex");
        });
        services.AddTransient<FeedbackWindowViewModel>();

        // With an infinite HttpClient timeout, requests run until they finish or are cancelled.
        // The HttpClient lives as long as the container, and the URL is read once from the license
        // settings.
        services.AddSingleton(sp => new AnnouncementClient(
            new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan },
            sp.GetRequiredService<AppSettings>().License.SupabaseUrl));

        // Windows and view models are transient, so each resolution creates a new instance,
        // including a second MainWindow if it is resolved twice.
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<TrainingTabViewModel>();
        services.AddTransient<SetupYearSelectionDialogViewModel>();
        services.AddTransient<SetupMaintenanceDialogViewModel>();
        services.AddTransient<HorseDetailViewModel>();
        services.AddTransient<RaceDataBrowserViewModel>();
        // 特徴量一覧タブ
        services.AddTransient<FeatureListTabViewModel>();
        services.AddTransient<FeatureBuilderViewModel>();
        services.AddTransient<MainWindow>();
        services.AddTransient<SetupYearSelectionDialog>();
        services.AddTransient<SetupMaintenanceDialog>();

        return services;
    }
}
