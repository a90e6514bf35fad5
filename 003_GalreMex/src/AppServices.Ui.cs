using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;

namespace GalreMex;

public static partial class AppServices
{
    static partial void AddUi(IServiceCollection services) => services.AddUiServices();
}
