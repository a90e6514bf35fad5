using System.Windows;
using Microsoft.Extensions.DependencyInjection;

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
        AddUiServices(services);
        _services = services.BuildServiceProvider();
        GalreMex.AppContext.Services = _services;
        ShowMainWindow(_services);
        if (MainWindow is null)
        {
            Serilog.Log.Error("MainWindow がビルドに含まれていないため終了します");
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }

    // Implemented in App.Ui.cs and App.MainWindow.cs; while narrow-build leaves either file out
    // (UiServiceCollectionExtensions or MainWindow does not compile yet), its call drops out.
    static partial void AddUiServices(IServiceCollection services);
    partial void ShowMainWindow(IServiceProvider services);
}
