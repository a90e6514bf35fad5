/*
 * Checks the license settings and registers the license services as singletons. Most of them are
 * built by factories that resolve each other from the container on first use, so they share one
 * instance each of the device ID provider, the JWKS provider and the claims parser.
 * AddLicenseOrReviewMode is the branching entry point. A valid review key registers only a
 * review-mode feature gate. Complete settings go through AddLicense. Incomplete settings get a
 * plain feature gate and no license services.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.License;

namespace GalreMex.DependencyInjection
{
    /// <summary>
    /// <see cref="IServiceCollection"/> の拡張メソッド
    /// ライセンス管理関連のサービスを一括登録する
    /// </summary>
    public static class LicenseServiceCollectionExtensions
    {
        /// <summary>
        /// ライセンス管理関連のサービスを一括登録する
        /// </summary>
        public static IServiceCollection AddLicense(
            this IServiceCollection services,
            LicenseSettings settings)
        {
            // All of these checks run before anything is registered. Any failure leaves the
            // collection unchanged. Every ArgumentException names the settings parameter,
            // whichever property was blank.
            if (settings is null) throw new ArgumentNullException(nameof(settings));
            if (string.IsNullOrWhiteSpace(settings.SupabaseUrl)) throw new ArgumentException("SupabaseUrlは必須です", nameof(settings));
            if (string.IsNullOrWhiteSpace(settings.SupabasePublishableKey)) throw new ArgumentException("SupabasePublishableKeyは必須です", nameof(settings));
            if (string.IsNullOrWhiteSpace(settings.WebBaseUrl)) throw new ArgumentException("WebBaseUrlは必須です", nameof(settings));
            if (string.IsNullOrWhiteSpace(settings.OAuthClientId)) throw new ArgumentException("OAuthClientIdは必須です", nameof(settings));
            // Zero or a negative value, such as 0 or -5, is rejected. The timeout is passed to
            // BrowserAuthService as given.
            if (settings.AuthTimeoutSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(settings), "AuthTimeoutSeconds は 1 以上である必要があります");
            }

            // Computed when AddLicense is called. It is used only when SessionFilePath is blank.
            var appDataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalreMex");

            services.AddSingleton<IDeviceIdProvider, DeviceIdProvider>();

            // The session persistence and the client are created on first resolution, not at
            // registration.
            services.AddSingleton<ISupabaseAuthClient>(_ =>
            {
                // A blank SessionFilePath falls back to auth.dat under the per-user local
                // application data folder, for example %LOCALAPPDATA%\GalreMex\auth.dat.
                var sessionPersistence = new DpapiSessionPersistence(
                    string.IsNullOrWhiteSpace(settings.SessionFilePath)
                        ? Path.Combine(appDataDir, "auth.dat")
                        : settings.SessionFilePath);
                return new OAuthSessionClient(
                    settings.SupabaseUrl,
                    settings.SupabasePublishableKey,
                    settings.OAuthClientId,
                    sessionPersistence);
            });

            // Unlike the factory registrations, this instance is constructed immediately when
            // AddLicense runs. The container returns that same object.
            services.AddSingleton<IBrowserAuthService>(
                new BrowserAuthService(
                    settings.SupabaseUrl,
                    settings.SupabasePublishableKey,
                    settings.OAuthClientId,
                    authTimeoutSeconds: settings.AuthTimeoutSeconds));

            // Created once per container because of the singleton lifetime. This HttpClient is its
            // own client with a 30-second timeout, not one from a factory.
            services.AddSingleton<IJwksProvider>(_ =>
            {
                return new JwksProvider(
                    new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
                    settings.SupabaseUrl
                );
            });

            // Takes the same JWKS provider and device ID provider instances that LicenseService
            // and the view model receive.
            services.AddSingleton<IJwtClaimsParser>(sp =>
                new JwtClaimsParser(
                    sp.GetRequiredService<IJwksProvider>(),
                    sp.GetRequiredService<IDeviceIdProvider>()));

            services.AddSingleton<IEntitlementService>(sp =>
                new EntitlementService(
                    sp.GetRequiredService<IJwtClaimsParser>()));

            services.AddSingleton<IDeviceKeyService, CngDeviceKeyService>();

            // The downgrade gate and the dispatcher come from GetService, so they are passed as
            // null when not registered. The required ones throw if missing. IAccountService is
            // registered further down, which works because lookups happen only at resolution time.
            services.AddSingleton<ILicenseService>(sp =>
                new LicenseService(
                    sp.GetRequiredService<IBrowserAuthService>(),
                    sp.GetRequiredService<ISupabaseAuthClient>(),
                    sp.GetRequiredService<IEntitlementService>(),
                    sp.GetRequiredService<IJwtClaimsParser>(),
                    sp.GetRequiredService<IJwksProvider>(),
                    sp.GetService<IEntitlementDowngradeGate>(),
                    sp.GetService<global::Nordatra.WpfFoundation.Threading.IDispatcher>(),
                    accountService: sp.GetRequiredService<IAccountService>(),
                    deviceIdProvider: sp.GetRequiredService<IDeviceIdProvider>()));

            // Reads settings.AppVersion when first resolved. AddLicenseOrReviewMode assigns that
            // value before calling AddLicense. AddLicense itself does not check it.
            services.AddSingleton<IAccountService>(sp =>
                new AccountService(
                    settings.SupabaseUrl,
                    settings.SupabasePublishableKey,
                    settings.AppVersion,
                    deviceKeyService: sp.GetRequiredService<IDeviceKeyService>()));

            services.AddSingleton<IFeatureGateService>(sp =>
                new FeatureGateService(
                    sp.GetRequiredService<ILicenseService>()));

            // Registers the same settings object the factories above hold, so consumers see any
            // later changes to it.
            services.AddSingleton(settings);

            // A new view model is built on each resolution, but it still gets the shared
            // singletons.
            services.AddTransient<GalreMex.ViewModels.License.AccountViewModel>(sp =>
                new GalreMex.ViewModels.License.AccountViewModel(
                    sp.GetRequiredService<IAccountService>(),
                    sp.GetRequiredService<ILicenseService>(),
                    sp.GetRequiredService<IDeviceIdProvider>(),
                    settings.WebBaseUrl));

            return services;
        }

        /// <summary>
        /// レビューキーの有無に応じて Full モードまたはレビューモードでサービスを登録する
        /// </summary>
        /// <param name="services">サービスコレクション</param>
        /// <param name="settings">ライセンス設定</param>
        /// <param name="appVersion">アプリケーションバージョン</param>
        /// <returns>サービスコレクション</returns>
        public static IServiceCollection AddLicenseOrReviewMode(
            this IServiceCollection services,
            LicenseSettings settings,
            string appVersion)
        {
            if (settings is null) throw new ArgumentNullException(nameof(settings));

            // The review key is looked up next to the application's base directory, not in the
            // user data folder.
            var reviewKeyPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "review.key");
            var validator = new GalreMex.Services.License.ReviewKey.ReviewKeyValidator();
            var result = validator.Validate(reviewKeyPath, appVersion);

            // Review mode registers only IFeatureGateService. ILicenseService and the other
            // license services stay unregistered.
            if (result.IsValid)
            {
                Serilog.Log.Information("レビューモードで起動します（有効期限: {ExpiresAt}）",
                    result.ExpiresAt);
                services.AddSingleton<IFeatureGateService>(
                    new FeatureGateService(isReviewMode: true));
                return services;
            }

            var missingKeys = LicenseConfigurationDiagnostics.GetMissingKeys(settings);
            if (missingKeys.Length == 0)
            {
                // Copied in before AddLicense so that the AccountService factory sees the version.
                settings.AppVersion = appVersion;
                services.AddLicense(settings);
            }
            else
            {
                // With missing keys, AddLicense is skipped, so its validation exceptions cannot
                // fire. Only a non-review feature gate is registered.
                Serilog.Log.Warning("ライセンス設定が未完了のため、ライセンスサービスは登録されません: MissingKeys={MissingKeys}",
                    missingKeys);
                services.AddSingleton<IFeatureGateService>(
                    new FeatureGateService(isReviewMode: false));
            }
            return services;
        }
    }
}
