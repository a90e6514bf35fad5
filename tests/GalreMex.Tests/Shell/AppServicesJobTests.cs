using GalreMex.Services;
using GalreMex.Services.Backtest;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.Query;
using GalreMex.Services.Sync;
using GalreMex.Services.Training;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.Win5;
using GalreMex.Services.License;
using GalreMex.Tests.License;
using Microsoft.Extensions.DependencyInjection;
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Events;

namespace GalreMex.Tests.Shell;

/// <summary>
/// The services behind the jobs, resolved from the start's container.
/// </summary>
public class AppServicesJobTests
{
    [Theory]
    [InlineData(typeof(ISyncService))]
    [InlineData(typeof(IRaceQueryService))]
    [InlineData(typeof(IRaceDataService))]
    [InlineData(typeof(IEventService))]
    [InlineData(typeof(IFeatureSpecConfigService))]
    [InlineData(typeof(IDatasetGenerationService))]
    [InlineData(typeof(ITrainingService))]
    [InlineData(typeof(IModelStorageService))]
    [InlineData(typeof(IPredictionService))]
    [InlineData(typeof(IBacktestService))]
    [InlineData(typeof(IWin5Service))]
    [InlineData(typeof(IIpatVotingService))]
    public void The_start_container_resolves_the_service_behind_each_job(Type service)
    {
        using var folder = new ProgramFolder();
        using var services = BuildAsGuest(folder);

        Assert.NotNull(services.GetRequiredService(service));
    }

    [Fact]
    public void Sync_writes_the_race_db_named_in_the_program_settings()
    {
        using var folder = new ProgramFolder();
        using var services = BuildAsGuest(folder);

        Assert.Equal(Path.Combine(folder.Root, "data", "race.db"),
            services.GetRequiredService<ISyncService>().DatabaseFilePath);
    }

    /// <summary>
    /// The guest gate that the licence registration adds, with a scheduler that needs no WPF timer.
    /// </summary>
    private static ServiceProvider BuildAsGuest(ProgramFolder folder)
    {
        var services = AppServices.Build(folder.Root, registerLicense: false);
        services.AddSingleton<IFeatureGateService>(
            new FeatureGateService(null, false, TimeProvider.System, new RecordingScheduler()));
        return services.BuildServiceProvider();
    }
}
