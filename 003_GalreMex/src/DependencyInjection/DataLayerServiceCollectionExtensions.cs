/*
 * Four extension classes add data-layer, data-sync, event and feature-builder registrations, and
 * each returns the collection it was given. AddDataLayer points an EF Core SQLite context at the
 * given database file and adds the query, sync, extraction and display services. AddDataSync
 * builds the sync orchestrator by hand, and that orchestrator needs IRaceDataService from
 * AddDataLayer. It also picks up MaintenanceState and MaintenanceStateBridge when AddEvents has
 * registered them. AddDataLayer, AddDataSync and AddEvents each call AddJvLinkAvailability first,
 * because the factories in the latter two resolve IJvLinkAvailability.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration.DataExtraction;
using GalreMex.Services.Query;
using GalreMex.Services.Sync;
using GalreMex.ViewModels.DataSync;

namespace GalreMex.DependencyInjection;

/// <summary>
/// データレイヤー関連サービス登録拡張
/// </summary>
public static class DataLayerServiceCollectionExtensions
{
    /// <summary>
    /// データレイヤー関連サービスを登録
    /// </summary>
    /// <param name="services">サービスコレクション</param>
    /// <param name="dbPath">DB ファイルのフルパス</param>
    public static IServiceCollection AddDataLayer(
        this IServiceCollection services,
        string dbPath)
    {
        // The same availability registration is made again in AddDataSync and AddEvents, whose
        // factories require IJvLinkAvailability to resolve.
        services.AddJvLinkAvailability();

        // DbContext
        services.AddDbContext<AIKeibaDbContext>(options =>
        {
            // The connection string holds only the data source; for example, a dbPath of app.db
            // gives "Data Source=app.db". AddDbContext registers the context with a scoped
            // lifetime.
            options.UseSqlite("Data Source=" + dbPath);
        });
        // Scoped, like the context, so each scope gets its own instance.
        services.AddScoped<IAIKeibaReadOnlyData, AIKeibaReadOnlyData>();

        // クエリサービス
        services.AddSingleton<IRaceQueryService, RaceQueryService>();
        services.AddSingleton<IHorseQueryService, HorseQueryService>();
        services.AddSingleton<IOddsQueryService, OddsQueryService>();

        // 同期・レースデータ
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<IRaceDataService, RaceDataService>();

        // データ抽出
        services.AddScoped<IPastRaceExtractor, PastRaceExtractor>();
        services.AddScoped<IDataIntegrityChecker, DataIntegrityChecker>();

        // 表示関連
        services.AddSingleton<IOddsDisplayService, OddsDisplayService>();
        services.AddSingleton<IOddsListBuilder, OddsListBuilder>();
        services.AddSingleton<IPayoutDisplayService, PayoutDisplayService>();
        services.AddSingleton<IColumnStyleService, ColumnStyleService>();
        services.AddSingleton<ISampleDataService, SampleDataService>();

        return services;
    }
}

/// <summary>
/// データ同期サービス登録拡張
/// </summary>
public static class DataSyncServiceCollectionExtensions
{
    /// <summary>
    /// データ同期関連サービスを登録
    /// </summary>
    public static IServiceCollection AddDataSync(this IServiceCollection services)
    {
        services.AddJvLinkAvailability();

        // A factory is used instead of plain constructor injection. IRaceDataService,
        // IWindowFactory and IJvLinkAvailability are required, and resolution throws if any of
        // them is missing. The logger factory, maintenance state and maintenance bridge are
        // optional and arrive as null when they are not registered.
        services.AddTransient<DataSyncOrchestrator>(sp =>
        {
            var raceDataService = sp.GetRequiredService<IRaceDataService>();
            var windowFactory = sp.GetRequiredService<IWindowFactory>();
            var loggerFactory = sp.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();
            var maintenanceState = sp.GetService<Nordatra.WpfFoundation.Services.MaintenanceState>();
            var availability = sp.GetRequiredService<IJvLinkAvailability>();
            // The window factory is wrapped in a lambda, so the orchestrator gets a new progress
            // window view model each time it invokes the delegate rather than a single one fixed
            // at construction.
            return new DataSyncOrchestrator(raceDataService, () => windowFactory.CreateProgressWindowViewModel(), loggerFactory, maintenanceState, availability,
                sp.GetService<Nordatra.WpfFoundation.Services.MaintenanceStateBridge>());
        });

        // The interface forwards to the concrete registration, so both go through the same
        // factory; because that registration is transient, each resolve still produces a new
        // orchestrator.
        services.AddTransient<IDataSyncOrchestrator>(sp => sp.GetRequiredService<DataSyncOrchestrator>());

        services.AddTransient<DataSyncViewModel>();

        return services;
    }
}

/// <summary>
/// イベント関連サービス登録拡張
/// </summary>
public static class EventServiceCollectionExtensions
{
    /// <summary>
    /// イベント関連サービスを登録
    /// </summary>
    public static IServiceCollection AddEvents(this IServiceCollection services)
    {
        services.AddJvLinkAvailability();

        // イベントサービス
        services.AddSingleton<Nordatra.WpfFoundation.Events.IEventService>(sp =>
        {
            // All three inputs of the singleton event service are required, so the event source,
            // the race DB query and the availability check must be registered before the first
            // resolve.
            var jvLink = sp.GetRequiredService<JvLinkWrapper.Protocol.Messages.IJvLinkEventSource>();
            var raceDbQuery = sp.GetRequiredService<JvLinkWrapper.Core.Data.IRaceDbQuery>();
            var availability = sp.GetRequiredService<IJvLinkAvailability>();
            return new GalreMex.Services.Events.EventService(jvLink, raceDbQuery, availability);
        });

        // 予測イベントハンドラ
        services.AddTransient<GalreMex.Services.Events.PredictionEventHandler>(sp =>
        {
            // Each resolve creates a new handler, but every handler is attached to the single
            // shared event service.
            var eventService = sp.GetRequiredService<Nordatra.WpfFoundation.Events.IEventService>();
            var dispatcher = sp.GetRequiredService<Nordatra.WpfFoundation.Threading.IDispatcher>();
            return new GalreMex.Services.Events.PredictionEventHandler(eventService, dispatcher);
        });

        // メンテナンス状態と、通信状態表示への橋渡し
        services.AddSingleton<Nordatra.WpfFoundation.Services.MaintenanceState>();
        // One maintenance state and one bridge exist per container; AddDataSync's factory resolves
        // them optionally, so the orchestrator receives null for both unless this method has run.
        services.AddSingleton<Nordatra.WpfFoundation.Services.MaintenanceStateBridge>();

        return services;
    }
}

/// <summary>
/// feature builder（独自特徴量）機能サービス登録拡張。
/// </summary>
public static class FeatureBuilderServiceCollectionExtensions
{
    /// <summary>
    /// feature builder 関連サービスを登録する。
    /// </summary>
    public static IServiceCollection AddFeatureBuilderServices(this IServiceCollection services)
    {
        // The spec config service, spec validator, imported-feature store, CSV reader and
        // definition validator are singletons shared across the application; the template
        // exporter, reference resolver and wizard factory below are transient.
        services.AddSingleton<GalreMex.Services.DatasetGeneration.DerivedFeatures.IFeatureSpecConfigService,
            GalreMex.Services.DatasetGeneration.DerivedFeatures.FeatureSpecConfigService>();

        // 特徴量定義の検査
        services.AddSingleton<GalreMex.Services.DatasetGeneration.DerivedFeatures.FeatureSpecValidator>();

        // 取り込み特徴量のストア
        services.AddSingleton<GalreMex.Services.DatasetGeneration.ImportedFeatures.IImportedFeatureStore,
            GalreMex.Services.DatasetGeneration.ImportedFeatures.SqliteImportedFeatureStore>();

        // 取り込み特徴量の CSV 読み込み
        services.AddSingleton<GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureCsvReader>();

        // 取り込んだ定義の検査
        services.AddSingleton<GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureDefinitionValidator>();

        // ひな形 CSV の書き出し
        services.AddTransient<GalreMex.Services.DatasetGeneration.ImportedFeatures.IImportedFeatureTemplateExporter,
            GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureTemplateExporter>();

        // 取り込んだ定義との参照解決
        services.AddTransient<GalreMex.Services.DatasetGeneration.ImportedFeatures.IImportedFeatureReferenceResolver,
            GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureReferenceResolver>();

        // ウィザードの ViewModel ファクトリ
        services.AddTransient<GalreMex.ViewModels.FeatureList.Wizard.IFeatureWizardViewModelFactory,
            GalreMex.ViewModels.FeatureList.Wizard.FeatureWizardViewModelFactory>();

        return services;
    }
}
