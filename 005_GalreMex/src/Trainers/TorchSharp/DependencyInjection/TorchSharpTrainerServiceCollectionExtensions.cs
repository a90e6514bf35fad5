/*
 * Registers the TorchSharp trainer provider, device service and model loader as singletons in a
 * service collection and returns the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;

namespace GalreMex.Trainers.TorchSharp.DependencyInjection;

public static class TorchSharpTrainerServiceCollectionExtensions
{
    /// <summary>
    /// IDeviceInfoProvider is resolved through ITorchDeviceProvider. Both interfaces therefore
    /// return one shared TorchDeviceService instance rather than two separate ones.
    /// </summary>
    public static IServiceCollection AddTorchSharpTrainers(
        this IServiceCollection services)
    {
        // Trainer Provider
        services.AddSingleton<ITrainerProvider, TorchSharpTrainerProvider>();
        
        // Torch デバイスプロバイダー (CPU/GPU 判定)
        services.AddSingleton<ITorchDeviceProvider, TorchDeviceService>();
        
        // デバイス情報プロバイダー (IDeviceInfoProvider として TorchDeviceService を登録)
        services.AddSingleton<IDeviceInfoProvider>(sp =>
            sp.GetRequiredService<ITorchDeviceProvider>());
        
        // TorchSharp モデルローダー
        services.AddSingleton<ITorchSharpModelLoader, TorchSharpModelLoader>();

        return services;
    }
}
