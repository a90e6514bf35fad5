/*
 * Starts the application. It first clears pending training-runtime removals and preloads an
 * installed runtime. It then builds the container from the settings in the program folder and adds
 * UI and theme services. Finally it creates, themes and shows the main window and starts startup
 * telemetry without waiting for it. The container is kept so that it can be disposed on exit.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;
using GalreMex.Infrastructure;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Telemetry;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Theming;

namespace GalreMex;

/// <summary>
/// プログラムの開始点。設定を読んでサービスを組み立て、メインウィンドウを開く。
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 再起動待ちだった学習ランタイムの削除を済ませ、導入済みのランタイムをネイティブに触れる前に先読みする。
        GpuPluginPendingUninstall.ProcessPending();
        PreloadInstalledLibtorchRuntime();
        // appsettings.json and user-settings.json sit beside the program.
        var services = AppServices.Build(System.AppContext.BaseDirectory);
        services.AddUiServices();
        // The settings window applies the theme through this service and saves the settings after it.
        services.AddSingleton<IThemeService>(sp =>
        {
            // The theme service receives the saved mode and the accent resolved from the saved id,
            // falling back to BrightBlue. Its callback writes mode changes back into the same
            // settings object.
            var ui = sp.GetRequiredService<AppSettings>().Ui;
            return new ThemeService(
                ui.ThemeMode,
                AccentPresets.Resolve(ui.AccentColorId, AccentPresets.BrightBlue).Color,
                mode => ui.ThemeMode = mode);
        });
        _services = services.BuildServiceProvider();
        // Published before the main window is created, so code that reads AppContext.Services
        // during window construction finds it.
        GalreMex.AppContext.Services = _services;
        var window = ActivatorUtilities.GetServiceOrCreateInstance<Views.MainWindow>(_services);
        MainWindow = window;
        // The theme is applied to the window before Show, so the window first appears already
        // themed.
        _services.GetRequiredService<IThemeService>().Initialize(window);
        window.Show();
        _services.GetRequiredService<StartupTelemetryReporter>().ReportAsync().SafeFireAndForget("App");
    }

    /// <summary>
    /// 導入済みの学習ランタイムのうち、このビルドの版に合うものを読み込み（CUDA 版を優先）、
    /// このプロセスがどちらで起動できたかを <see cref="LibtorchRuntimeInventory"/> に記録する。
    /// </summary>
    private static void PreloadInstalledLibtorchRuntime()
    {
        // Returns true only when the on-disk version suits this build's pack version and both
        // required DLLs load. Because && short-circuits, nothing is loaded after a check fails.
        static bool Preload(RuntimeKind kind)
        {
            var dir = GpuPluginPaths.GetInstallDir(kind);
            return LibtorchRuntimeInventory.IsUsableOnDisk(
                    LibtorchRuntimeInventory.TryGetVersionUsableForTorchSharp(dir, kind), LibtorchRuntimeInventory.BuildLibtorchPackVersion!)
                && NativeLibrary.TryLoad(Path.Combine(dir, LibtorchRuntimeInventory.TorchSharpRequiredDll), out _)
                && NativeLibrary.TryLoad(Path.Combine(dir, GpuPluginPaths.RepresentativeDll(kind)), out _);
        }

        var hasCuda = Preload(RuntimeKind.Cuda);
        // The CPU runtime is tried only when CUDA failed, so at most one of the two flags is
        // recorded as true.
        LibtorchRuntimeInventory.SetProcessRuntimeSnapshot(hasCuda, hasCpu: !hasCuda && Preload(RuntimeKind.Cpu));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider disposes the singletons it created, including the services built
        // during startup.
        _services?.Dispose();
        base.OnExit(e);
    }
}
