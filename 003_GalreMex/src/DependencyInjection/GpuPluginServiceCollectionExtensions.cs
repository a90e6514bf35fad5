/*
 * Wires the GPU extension package services into the container: a shared HttpClient, a path
 * provider, Supabase-backed download URL and audit logging services, the downloader, installer and
 * manager, a CUDA driver probe, a diagnostics service and the management view model. The URL
 * provider, audit logger and view model are built by factories that fetch license, settings and
 * context services with GetService. A missing registration for any of those becomes a null
 * argument instead of a resolution failure. The minimum CUDA driver version is read again from
 * AppSettings each time the diagnostics service or the view model is resolved.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Nordatra.WpfFoundation.Services;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin;
using GalreMex.Services.License;
using GalreMex.Services.Training.Trainers;
using GalreMex.ViewModels.Settings;

namespace GalreMex.DependencyInjection;

/// <summary>
/// GPU拡張パッケージ関連サービスのDI登録。
/// Supabaseの署名付きURLによるダウンロード・払い出しはライセンスJWT送信に依存するため、
/// <see cref="ILicenseService"/> が登録済みである前提。
/// </summary>
public static class GpuPluginServiceCollectionExtensions
{
    public static IServiceCollection AddGpuPlugin(this IServiceCollection services)
    {
        // One HttpClient is shared by every consumer that resolves it. Its infinite timeout
        // replaces the default 100-second limit, so long downloads are not cut off and requests
        // end only through cancellation or connection errors.
        services.AddSingleton<HttpClient>(_ => new HttpClient
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        });

        services.AddSingleton<IGpuPluginPathProvider, DefaultGpuPluginPathProvider>();

        // ILicenseService is optional here and is passed as null when it is unregistered.
        // HttpClient and IOptions<AppSettings> must be registered, or resolution throws.
        services.AddTransient<IGpuPluginDownloadUrlProvider>(sp =>
            new SupabasePluginDownloadUrlProvider(
                sp.GetRequiredService<HttpClient>(),
                sp.GetService<ILicenseService>(),
                sp.GetRequiredService<IOptions<AppSettings>>()));

        services.AddTransient<IGpuPluginDownloader, SignedUrlGpuPluginDownloader>();

        services.AddTransient<IGpuPluginInstaller, GpuPluginInstaller>();

        services.AddTransient<IGpuPluginAuditLogger>(sp =>
            new SupabaseGpuPluginAuditLogger(
                sp.GetRequiredService<HttpClient>(),
                sp.GetService<ILicenseService>(),
                sp.GetRequiredService<IOptions<AppSettings>>()));

        // Manager, downloader and installer are transients resolved by type, so each resolution
        // gets new instances whose constructor dependencies the container fills.
        services.AddTransient<IGpuPluginManager, GpuPluginManager>();

        // ドライバーバージョン確認
        // NvCudaDriverProbe は ICudaDriverProbe（CUDAバージョン取得）と
        // ICudaComputeCapabilityProbe（Compute Capability取得・自動切替判定）の両方を実装する。
        services.AddSingleton<NvCudaDriverProbe>();
        // Both probe interfaces forward to the one NvCudaDriverProbe singleton, so they share a
        // single instance. Mapping each interface to the class directly would create two separate
        // instances.
        services.AddSingleton<ICudaDriverProbe>(sp => sp.GetRequiredService<NvCudaDriverProbe>());
        services.AddSingleton<ICudaComputeCapabilityProbe>(sp => sp.GetRequiredService<NvCudaDriverProbe>());

        // 診断サービス（PluginLoader・DeviceInfoProvider・ドライバー確認の診断項目を統合提供）
        // ResolveMinimumDriverCudaVersion は GpuPlugin セクション未設定時でも既定値に倒すため、
        // services.AddSettings() 側で AppSettings が登録されているかはここでは問わない（null 許容でフォールバック）。
        services.AddTransient<IGpuDiagnosticsService>(sp => new GpuDiagnosticsService(
            sp.GetRequiredService<IGpuPluginManager>(),
            sp.GetService<IDeviceInfoProvider>(),
            sp.GetService<ICudaDriverProbe>(),
            ResolveMinimumDriverCudaVersion(sp)));

        // GpuPluginManager は更新確認を Supabase への POST で行うため、ViewModel 側でもライセンス有効性
        // を境界層で確認させ、未ログイン／ライセンス無効時は通信しないようにする。
        // IAppContext / AppSettings は省略許容（テスト等で未登録の場合は従来通り通信する）。
        services.AddTransient(sp => new GpuPluginManagementViewModel(
            sp.GetRequiredService<IGpuPluginManager>(),
            sp.GetService<IGpuDiagnosticsService>(),
            sp.GetService<IDialogService>(),
            sp.GetService<IAppRestartService>(),
            sp.GetService<ICudaDriverProbe>(),
            ResolveMinimumDriverCudaVersion(sp),
            sp.GetService<AppSettings>(),
            sp.GetService<IAppContext>()));

        return services;
    }

    /// <summary>
    /// 互換CUDAバージョン下限を解決する。
    /// <see cref="AppSettings.GpuPlugin"/> の <c>MinimumDriverCudaVersion</c> を優先し、
    /// AppSettings が未登録の場合は既定値（CUDA 12）に倒す。
    /// </summary>
    private static int ResolveMinimumDriverCudaVersion(IServiceProvider sp)
        => sp.GetService<AppSettings>()?.GpuPlugin.MinimumDriverCudaVersion
           ?? CudaDriverRequirement.DefaultMinimumCudaVersion;
}
