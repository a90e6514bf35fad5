/*
 * Registers one JvLinkAvailabilityState singleton and exposes it as IJvLinkAvailability.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalreMex.Services;

namespace GalreMex.DependencyInjection;

/// <summary>
/// <see cref="IJvLinkAvailability"/> の登録拡張。
/// </summary>
public static class JvLinkAvailabilityServiceCollectionExtensions
{
    public static IServiceCollection AddJvLinkAvailability(this IServiceCollection services)
    {
        services.TryAddSingleton<JvLinkAvailabilityState>();
        // TryAdd keeps any earlier registration, so repeated calls add nothing. The interface
        // forwards to the same state instance.
        services.TryAddSingleton<IJvLinkAvailability>(sp => sp.GetRequiredService<JvLinkAvailabilityState>());
        return services;
    }
}
