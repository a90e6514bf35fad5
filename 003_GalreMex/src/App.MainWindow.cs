using Microsoft.Extensions.DependencyInjection;

namespace GalreMex;

public partial class App
{
    partial void ShowMainWindow(IServiceProvider services)
    {
        var window = ActivatorUtilities.GetServiceOrCreateInstance<Views.MainWindow>(services);
        MainWindow = window;
        window.Show();
    }
}
