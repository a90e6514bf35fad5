using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;

namespace GalreMex;

public static partial class AppServices
{
    static partial void AddDataServices(IServiceCollection services, string raceDbPath)
    {
        services.AddDataLayer(raceDbPath);
        services.AddDataSync();
        services.AddEvents();
        services.AddFeatureBuilderServices();
    }
}
