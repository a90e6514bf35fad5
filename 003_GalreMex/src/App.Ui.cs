using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;

namespace GalreMex;

public partial class App
{
    static partial void AddUiServices(IServiceCollection services) =>
        UiServiceCollectionExtensions.AddUiServices(services);
}
