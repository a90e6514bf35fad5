/*
 * Registers the telemetry client and the environment and startup reporters. The client and the
 * startup reporter take the license service through GetService, so telemetry resolves even when
 * license services were not registered. The HttpClient, app settings and app context must already
 * be in the container.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using GalreMex.Services.License;
using GalreMex.Services.Telemetry;

namespace GalreMex.DependencyInjection
{
    /// <summary>
    /// テレメトリ関連サービスの DI 登録
    /// </summary>
    public static class TelemetryServiceCollectionExtensions
    {
        /// <summary>
        /// テレメトリ関連サービスを登録する
        /// <para>
        /// 前提: <see cref="Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(IServiceCollection)"/>
        /// が事前に登録されていること
        /// </para>
        /// </summary>
        /// <param name="services">サービスコレクション</param>
        /// <returns>登録後のサービスコレクション</returns>
        public static IServiceCollection AddTelemetry(this IServiceCollection services)
        {
            services.AddJvLinkAvailability();

            // Resolves HttpClient directly from the container, so a registration for it must
            // already exist, or resolution throws. App settings arrive here through
            // IOptions<AppSettings>.
            services.AddSingleton<ITelemetryClient>(sp =>
                new SupabaseTelemetryClient(
                    sp.GetRequiredService<HttpClient>(),
                    sp.GetService<ILicenseService>(),
                    sp.GetRequiredService<IOptions<AppSettings>>(),
                    sp.GetRequiredService<IAppContext>()));

            services.AddSingleton<IJvLinkEnvironmentProvider, JvLinkEnvironmentProvider>();
            services.AddSingleton<IHardwareEnvironmentProvider, HardwareEnvironmentProvider>();
            services.AddSingleton<ITrainingEnvironmentTelemetryReporter, TrainingEnvironmentTelemetryReporter>();
            // Registered by its concrete type, with no interface. Unlike the client, it requires
            // AppSettings itself to be registered. The hardware provider is optional here even
            // though it is registered just above.
            services.AddSingleton(sp =>
                new StartupTelemetryReporter(
                    sp.GetRequiredService<ITelemetryClient>(),
                    sp.GetService<ILicenseService>(),
                    sp.GetRequiredService<AppSettings>(),
                    sp.GetRequiredService<IJvLinkEnvironmentProvider>(),
                    sp.GetService<IHardwareEnvironmentProvider>()));

            return services;
        }
    }
}
