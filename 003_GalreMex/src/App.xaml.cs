using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;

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
        _services = services.BuildServiceProvider();
        GalreMex.AppContext.Services = _services;
        var window = ActivatorUtilities.GetServiceOrCreateInstance<Views.MainWindow>(_services);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }
}
