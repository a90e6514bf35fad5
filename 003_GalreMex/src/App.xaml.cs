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
        _services = AppServices.Build(System.AppContext.BaseDirectory).BuildServiceProvider();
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

    /// <summary>Implemented in App.MainWindow.cs, which narrow-build leaves out while MainWindow does not compile.</summary>
    partial void ShowMainWindow(IServiceProvider services);
}
