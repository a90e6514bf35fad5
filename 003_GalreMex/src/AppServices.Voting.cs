using Microsoft.Extensions.DependencyInjection;
using GalreMex.DependencyInjection;

namespace GalreMex;

public static partial class AppServices
{
    static partial void AddVotingServices(IServiceCollection services, AppSettings settings) =>
        services.AddVoting(settings.Voting);
}
