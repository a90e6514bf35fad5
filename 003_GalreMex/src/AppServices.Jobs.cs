using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;

namespace GalreMex;

public static partial class AppServices
{
    static partial void AddJobServices(IServiceCollection services)
    {
        // AddTrainingInfrastructure requires AddBacktest first.
        services.AddBacktest();
        services.AddTrainingInfrastructure();
        services.AddPrediction();
        services.AddWin5();
    }
}
