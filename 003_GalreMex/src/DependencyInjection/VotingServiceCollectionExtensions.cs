/*
 * Registers the IPAT voting feature's services, all as singletons: credential, vote history and
 * deposit history stores under one data directory, a shared IPAT-go voting service, the bet slip
 * cart with its vote service, view model and window service, the voting gate, the manual voting
 * context, the monitor engine and the downgrade gate. Most factories resolve their dependencies
 * from the provider only when first requested. Several pass delegates that read current settings,
 * the feature gate or the monitor engine each time they are called rather than at registration.
 * Two private helpers back those delegates: one persists the chosen bet slip allocation mode, the
 * other derives a race start time from a race ID and the latest schedule.
 */
using Microsoft.Extensions.DependencyInjection;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using GalreMex.Services;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.License;
using GalreMex.Services.Prediction;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.Voting;

namespace GalreMex.DependencyInjection;

/// <summary>
/// 投票機能サービスの DI 登録。
/// </summary>
public static class VotingServiceCollectionExtensions
{
    /// <summary>
    /// 投票機能サービスを DI コンテナに登録する
    /// </summary>
    /// <param name="services">サービスコレクション</param>
    /// <param name="settings">投票設定</param>
    /// <param name="dataDirectory">データ保存先ディレクトリ（null でデフォルトパス）</param>
    public static IServiceCollection AddVoting(
        this IServiceCollection services,
        VotingSettings settings,
        string? dataDirectory = null)
    {
        // Checked before anything is registered, so a null settings object fails here rather than
        // inside a later factory; the same object is also the voting gate's fallback when
        // AppSettings cannot be resolved.
        ArgumentNullException.ThrowIfNull(settings);

        // データ保存先
        var appDataDir = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalreMex")
            : dataDirectory!;

        // 認証情報ストア（DPAPI 方式）
        services.AddSingleton<IIpatCredentialStore>(_ =>
            new DpapiIpatCredentialStore(Path.Combine(appDataDir, "ipat.dat")));

        // 投票履歴ストア
        services.AddSingleton(_ =>
            new VoteHistoryStore(Path.Combine(appDataDir, "vote-history.json")));

        // 入出金操作履歴ストア
        services.AddSingleton(_ =>
            new DepositHistoryStore(Path.Combine(appDataDir, "deposit-history.json")));

        // IpatGoVotingService（IIpatVotingService / IIpatDepositService の共通実装）。
        // シングルトンで両インターフェースを公開する。
        // 半自動投票の可否はフィーチャーゲートから取得する。
        // 実行ファイルパスは設定値を優先し、未設定ならデフォルトパスを使う。
        var ipatGoPath = string.IsNullOrWhiteSpace(settings.IpatGoPath)
            ? IpatGoPaths.DefaultExecutablePath("GalreMex")
            : settings.IpatGoPath;
        // Builds one IpatGoVotingService; the semi-auto gate is a delegate, so the feature gate's
        // current answer is read each time it is invoked, not fixed when the service is built.
        services.AddSingleton(sp =>
        {
            var credentialStore = sp.GetRequiredService<IIpatCredentialStore>();
            var featureGate = sp.GetRequiredService<IFeatureGateService>();
            return new IpatGoVotingService(
                customPath: ipatGoPath,
                configDir: "GalreMex",
                credentialStore: credentialStore,
                semiAutoVotingGate: () => featureGate.CanSemiAutoVoting);
        });
        // Both interfaces forward to the concrete registration, so voting and deposit callers
        // share one instance; registering each interface with its own implementation type would
        // give them separate instances.
        services.AddSingleton<IIpatVotingService>(sp => sp.GetRequiredService<IpatGoVotingService>());
        services.AddSingleton<IIpatDepositService>(sp => sp.GetRequiredService<IpatGoVotingService>());

        // 除外馬記憶 (除外馬チェック状態の永続化)
        services.AddSingleton<HorseExclusionMemory>();

        // JV-Link 利用可否判定
        services.AddJvLinkAvailability();

        // 除外レース記憶
        services.AddSingleton<RaceExclusionMemory>();

        // 投票確認プレゼンター
        services.AddSingleton<VoteConfirmationPresenter>(sp =>
            new VoteConfirmationPresenter(
                sp.GetRequiredService<IWindowFactory>()));

        // 馬券カート（ウィンドウ生存期間のシングルトン）
        services.AddSingleton<BetSlipCart>();
        // カートの投票実行: 取消馬の馬番と最新発走予定時刻を解決して投票する。
        services.AddSingleton(sp =>
            new BetSlipVoteService(
                sp.GetRequiredService<ManualVotingContext>(),
                sp.GetRequiredService<IExpectedValueCalculator>(),
                raceId =>
                {
                    // Returns the refund horse numbers for a race only when its schedule status
                    // reports scratch info as available; a missing sync service, a missing status
                    // or unavailable info all yield null.
                    var status = sp.GetService<IRcvnSyncService>()
                        ?.GetRaceScheduleStatus(raceId);
                    if (status?.IsScratchInfoAvailable != true)
                        return null;
                    return status.RefundUmabans;
                },
                entry => ResolveLatestRaceStartTime(sp, entry)));
        // 馬券カート VM。配分モードは設定から読み取り、切替時に設定ファイルへ保存する。
        services.AddSingleton<BetSlipViewModel>(sp => new BetSlipViewModel(
            sp.GetRequiredService<BetSlipCart>(),
            sp.GetService<AppSettings>()?.Voting.ManualAllocationMode ?? 0,
            mode => SaveAllocationMode(sp, mode),
            null,
            sp.GetRequiredService<BetSlipVoteService>(),
            null,
            sp.GetService<IDispatcher>(),
            null));
        // The view model is passed as a provider delegate, so it is resolved only when the window
        // service asks for it; ManualVotingContext's open-window delegate resolves this service
        // lazily in the same way.
        services.AddSingleton(sp => new BetSlipWindowService(
            viewModelProvider: () => sp.GetRequiredService<BetSlipViewModel>(),
            windowFactory: sp.GetRequiredService<IWindowFactory>()));

        // 手動投票の免責同意状態
        services.AddSingleton<ManualVoteDisclaimerState>();

        // 投票可否ゲート（JV-Link・メンテナンス・ライセンス・認証情報・投票設定から判定）
        services.AddSingleton(sp => VotingGateSource.FromServices(
            sp.GetService<IJvLinkAvailability>(),
            sp.GetService<MaintenanceState>(),
            sp.GetRequiredService<IFeatureGateService>(),
            sp.GetRequiredService<IIpatCredentialStore>(),
            () => sp.GetService<AppSettings>()?.Voting ?? settings,
            null));

        // ManualVotingContext: 手動購入の共有状態。
        services.AddSingleton<ManualVotingContext>(sp =>
            new ManualVotingContext(
                sp.GetRequiredService<IIpatVotingService>(),
                sp.GetRequiredService<VoteHistoryStore>(),
                sp.GetRequiredService<VoteConfirmationPresenter>(),
                sp.GetRequiredService<ManualVoteDisclaimerState>(),
                sp.GetRequiredService<VotingGateSource>(),
                null,
                () => sp.GetService<VotingMonitorEngine>()?.IsVotingMonitoringActive == true,
                () => sp.GetRequiredService<AppSettings>().Voting,
                sp.GetRequiredService<BetSlipCart>(),
                () => sp.GetRequiredService<BetSlipWindowService>().Open()));

        // 予測実行ゲート（シングルトンのため利用側で同じインスタンスが共有される）
        services.AddSingleton<PredictionExecutionGate>();

        // 投票監視エンジン。生成自体は副作用を持たない（ユーザーの「監視開始」操作で起動）。
        services.AddSingleton(sp => new VotingMonitorEngine(
            sp.GetRequiredService<IIpatVotingService>(),
            sp.GetRequiredService<VoteHistoryStore>(),
            sp.GetService<MaintenanceState>(),
            sp.GetRequiredService<VoteConfirmationPresenter>(),
            sp.GetRequiredService<HorseExclusionMemory>(),
            sp.GetRequiredService<IRcvnSyncService>(),
            sp.GetRequiredService<IPredictionService>(),
            sp.GetRequiredService<PredictionExecutionGate>(),
            sp.GetRequiredService<RaceExclusionMemory>(),
            () => sp.GetRequiredService<AppSettings>().Voting));

        // 投票監視中のモデル使用判定
        services.AddSingleton(sp => new ActiveVotingModelUsageQuery(
            sp.GetRequiredService<VotingMonitorEngine>().IsModelUsedByActiveVoting));

        // ダウングレードゲート。投票監視中または予測実行中は block し、idle 時は allow する。
        services.AddSingleton<IEntitlementDowngradeGate>(sp =>
            new OperationAwareDowngradeGate(
                () =>
                {
                    // GetService lets a provider without the engine count as idle; a downgrade is
                    // blocked while monitoring or full-auto mode is active, or while the
                    // prediction gate reports busy.
                    var engine = sp.GetService<VotingMonitorEngine>();
                    return engine is not null
                        && (engine.IsVotingMonitoringActive || engine.IsFullAutoModeActive);
                },
                () => sp.GetService<PredictionExecutionGate>()?.IsBusy == true));

        // Returning the same collection lets further registrations be chained after AddVoting.
        return services;
    }

    /// <summary>
    /// Called by BetSlipViewModel when the allocation mode changes; it updates the in-memory voting
    /// settings and then writes the user settings to disk.
    /// </summary>
    private static void SaveAllocationMode(IServiceProvider sp, BetSlipAllocationMode mode)
    {
        var settings = sp.GetService<AppSettings>();
        // Without AppSettings, the mode change is dropped with no error.
        if (settings is null) return;
        settings.Voting.ManualAllocationMode = mode;
        // Without IAppContext, the new mode is kept in memory only and is not written to the
        // settings file.
        var context = sp.GetService<IAppContext>();
        if (context is not null)
            settings.SaveUserSettingsToFile(context.UserSettingsFilePath);
    }

    /// <summary>
    /// カート 1 行の発走予定時刻を、最新の発走予定から解決する。
    ///
    /// 1. レース ID 先頭 8 桁（＝YYYYMMDD）から当該日を得る。
    /// 2. 最新発走予定時刻を読む。未取得なら null。
    /// 3. VotingDeadlineCalculator.ComputeRaceStartTime に当該日と時刻を渡す。
    /// </summary>
    private static DateTime? ResolveLatestRaceStartTime(IServiceProvider sp, BetSlipEntry entry)
    {
        // (1) レース ID 先頭 8 桁 = YYYYMMDD。
        if (entry.RaceId.Length < 8 || !int.TryParse(entry.RaceId[..8], out var dateYmd))
            return null;

        // (2) 最新発走予定。未取得は null。
        var latestHassoTime = sp.GetService<IRcvnSyncService>()
            ?.GetRaceScheduleStatus(entry.RaceId)
            ?.LatestHassoTime;
        // Accepts only a non-null positive int, so a status whose latest start time is null or
        // zero returns null here, even though the date part of the race ID parsed.
        if (latestHassoTime is not (int hassoTime and > 0))
            return null;

        // (3) 当該日 + 最新発走予定を渡す。
        return VotingDeadlineCalculator.ComputeRaceStartTime(dateYmd, hassoTime);
    }
}
