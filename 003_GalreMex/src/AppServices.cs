/*
 * Loads settings and builds the DI container without WPF types. LoadSettings migrates the legacy
 * file, then layers a required appsettings.json and an optional user-settings.json whose keys win.
 * It binds the result into AppSettings and normalises it. Build(directory) resolves data paths
 * against the folder, creates the database folder and passes everything to the second Build. That
 * overload registers the settings and the JV-Link wrapper, with availability resolved once, then
 * adds the feature modules in a set order.
 */
using System.Reflection;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Protocol.Messages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using GalreMex.DependencyInjection;
using GalreMex.Services;
using Nordatra.WpfFoundation.Services;

namespace GalreMex;

/// <summary>
/// 設定の読み込みと DI コンテナの組み立て。WPF の型に触れないので、テストも同じコンテナを作れる。
/// </summary>
public static class AppServices
{
    /// <summary>アプリ設定ファイル名（プログラムと同じフォルダ）。</summary>
    public const string SettingsFileName = "appsettings.json";

    /// <summary>
    /// <paramref name="directory"/> の appsettings.json と user-settings.json（後勝ち）を読み、
    /// <see cref="AppSettings"/> に束ねる。旧設定ファイルは先に user-settings.json へ移す。
    /// </summary>
    public static (AppSettings Settings, IConfigurationRoot Configuration) LoadSettings(string directory)
    {
        var userSettingsPath = Path.Combine(directory, "user-settings.json");
        // Migration runs before the configuration is read, so migrated values already take effect
        // in this load.
        AppSettings.MigrateLegacyUserSettings(Path.Combine(directory, "appsettings.legacy.json"), userSettingsPath);

        // Later sources override earlier ones, so user-settings.json values win. A missing
        // appsettings.json throws because it is not optional.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(directory)
            .AddJsonFile(SettingsFileName, optional: false)
            .AddJsonFile("user-settings.json", optional: true)
            .Build();

        var settings = new AppSettings();
        configuration.Bind(settings);
        // The normalisers run after binding, so they see the merged values from both files.
        settings.NormalizeVotingAfterLoad();
        settings.NormalizeJvLinkAfterLoad();
        settings.NormalizeAnnouncementsAfterLoad();
        settings.NormalizeAutoVotingStakingAfterLoad();
        return (settings, configuration);
    }

    /// <summary>
    /// <paramref name="directory"/> の設定を読み、レース DB（Paths:RaceDatabase）と JV-Link スタンドインの
    /// データフォルダ（Paths:JvLinkDataDirectory）をそのフォルダ基準で解決して、全サービスを登録する。
    /// </summary>
    /// <param name="directory">プログラムのフォルダ（appsettings.json の場所）</param>
    public static ServiceCollection Build(string directory)
    {
        var (settings, configuration) = LoadSettings(directory);
        // License configuration diagnostics are written to the global Serilog logger before any
        // service exists.
        GalreMex.Services.License.LicenseConfigurationDiagnostics
            .Capture(configuration, directory, settings.License).Log(Serilog.Log.Logger);
        // A relative value such as "data/race.db" becomes dir/data/race.db. Path.Combine returns a
        // rooted second argument unchanged, so absolute values pass through.
        var raceDbPath = ResolvePath(directory, configuration["Paths:RaceDatabase"]);
        // The database's parent folder is created up front. CreateDirectory does nothing when the
        // folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(raceDbPath)!);
        // A blank or whitespace-only data directory is passed on as null rather than resolved to
        // the program folder.
        var dataDirectory = configuration["Paths:JvLinkDataDirectory"];
        return Build(
            settings,
            Path.Combine(directory, SettingsFileName),
            raceDbPath,
            string.IsNullOrWhiteSpace(dataDirectory) ? null : ResolvePath(directory, dataDirectory));
    }

    /// <summary>
    /// 設定値のパスを <paramref name="directory"/> 基準で絶対パスにする（絶対パスはそのまま）。
    /// </summary>
    public static string ResolvePath(string directory, string? path) =>
        Path.GetFullPath(Path.Combine(directory, path ?? string.Empty));

    /// <summary>
    /// JV-Link クライアントで JV-Link を初期化し、利用可否を記録する。利用できなければ JV-Link の戻り値と案内文を通知として残す。
    /// </summary>
    private static JvLinkAvailabilityState ResolveJvLink(JvLinkCoreClient client)
    {
        var state = new JvLinkAvailabilityState();
        // Initialize returning 0 means available. Any other code is looked up for a user message,
        // and the generic failure message is used when there is none.
        var code = client.Initialize();
        if (code == 0)
        {
            state.MarkAvailable();
        }
        else
        {
            JvLinkErrorGuidance.TryGetUserMessage(code, out var reason);
            state.MarkUnavailable(new JvLinkUnavailableNotice(code, reason ?? JvLinkErrorGuidance.GetFailureMessage()));
        }
        return state;
    }

    /// <summary>
    /// アプリのサービス（UI 層を除く全て）を登録したコレクションを作る。
    /// </summary>
    /// <param name="settings">読み込み済みの設定</param>
    /// <param name="settingsFilePath">appsettings.json のパス（user-settings.json はその隣）</param>
    /// <param name="raceDbPath">レース DB (SQLite) のパス</param>
    /// <param name="jvLinkDataDirectory">JV-Link の代わりに読むデータフォルダ</param>
    public static ServiceCollection Build(
        AppSettings settings,
        string settingsFilePath,
        string raceDbPath,
        string? jvLinkDataDirectory)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var services = new ServiceCollection();

        // 設定
        services.AddSingleton(settings);
        // The same settings instance is registered directly and as IOptions, so a change made
        // through either one is visible to both.
        services.AddSingleton<IOptions<AppSettings>>(Options.Create(settings));
        services.AddSingleton<IAppContext>(sp =>
            new AppContextImpl(sp, settingsFilePath, version, "GalreMex", "GalreMex"));

        // JV-Link ラッパー（スタンドイン）
        services.AddSingleton(new JvLinkCoreOptions
        {
            DatabaseFilePath = raceDbPath,
            DataDirectory = jvLinkDataDirectory,
            RoutePreference = settings.JvLink.BitnessPreference.ToComBridgeRoutePreference(),
        });
        // TryAdd registrations do not replace an existing registration of the same service type.
        services.TryAddSingleton<JvLinkCoreClient>();
        services.TryAddSingleton<IRaceDbQuery, RaceDbQuery>();
        services.TryAddSingleton<IJvLinkEventSource, JvLinkEventSource>();
        services.TryAddSingleton<SyncSerializationGate>();

        // 起動時に JV-Link を一度だけ解決し、その結果を記録する。
        services.AddSingleton(sp => ResolveJvLink(sp.GetRequiredService<JvLinkCoreClient>()));
        // ResolveJvLink is registered as a factory above, so Initialize runs when the availability
        // state is first requested, and only once per container.
        services.AddJvLinkAvailability();
        services.AddDataLayer(raceDbPath);
        services.AddDataSync();
        services.AddEvents();
        services.AddFeatureBuilderServices();
        services.AddFeatures();
        services.AddPipelineServices();
        services.AddLabelers();
        services.AddSplitters();
        services.AddTrainers();
        // AddTrainingInfrastructure requires AddBacktest first.
        services.AddBacktest();
        services.AddTrainingInfrastructure();
        services.AddPrediction();
        services.AddWin5();
        // Voting services get the voting section of the settings that were already loaded.
        services.AddVoting(settings.Voting);
        // レビューキー検証は常に拒否するので、ライセンス設定が揃わなければゲストとして動く。
        services.AddLicenseOrReviewMode(settings.License, version);
        services.AddGpuPlugin();
        services.AddTelemetry();
        // The UI layer (AddUiServices) touches WPF types, so App adds it on top of this collection.
        return services;
    }
}
