/*
 * Registers five ILabeler singletons plus LabelerRegistry. Resolving IEnumerable<ILabeler> yields
 * the labelers in the order listed, while resolving a single ILabeler yields RankingScoreLabeler,
 * the last one.
 */
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Training.Labeling;
using GalreMex.Services.Training.Labeling.Labelers;

namespace GalreMex.DependencyInjection;

/// <summary>
/// タスクラベラー群のDI登録
/// </summary>
public static class LabelerServiceCollectionExtensions
{
    /// <summary>
    /// タスクラベラー群を登録（DI・コンポジションルート用）
    /// </summary>
    public static IServiceCollection AddLabelers(this IServiceCollection services)
    {
        services.AddSingleton<ILabeler, WinnerBinaryLabeler>();
        services.AddSingleton<ILabeler, PlaceBinaryLabeler>();
        services.AddSingleton<ILabeler, RankingLabeler>();
        services.AddSingleton<ILabeler, TimeLabeler>();
        services.AddSingleton<ILabeler, RankingScoreLabeler>();

        // LabelerRegistry is a singleton, so every consumer shares one registry instance.
        services.AddSingleton<ILabelerRegistry, LabelerRegistry>();

        return services;
    }
}
