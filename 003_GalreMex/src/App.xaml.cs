using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;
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
        // appsettings.json and user-settings.json sit beside the program.
        var services = AppServices.Build(System.AppContext.BaseDirectory);
        services.AddUiServices();
        // The settings window applies the theme through this service and saves the settings after it.
        services.AddSingleton<IThemeService>(sp =>
        {
            var ui = sp.GetRequiredService<AppSettings>().Ui;
            return new ThemeService(
                ui.ThemeMode,
                AccentPresets.Resolve(ui.AccentColorId, AccentPresets.BrightBlue).Color,
                mode => ui.ThemeMode = mode);
        });
        _services = services.BuildServiceProvider();
        GalreMex.AppContext.Services = _services;
        var window = ActivatorUtilities.GetServiceOrCreateInstance<Views.MainWindow>(_services);
        MainWindow = window;
        _services.GetRequiredService<IThemeService>().Initialize(window);
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }
}
