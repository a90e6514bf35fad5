/*
 * Builds the start's service container with AppServices.Build over a fresh ProgramFolder and
 * checks what it gives. Each listed job interface resolves, and the sync service writes its
 * database under the folder's data directory. A fresh start with no stored session runs logged
 * out, with free-limited race access and with Win5, semi-auto voting and staking optimisation all
 * off.
 */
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
    [InlineData(typeof(IFeatureGateService))]
    public void The_start_container_resolves_the_service_behind_each_job(Type service)
    {
        using var folder = new ProgramFolder();
        // Each case builds its own provider over its own folder and disposes both, so
        // registrations never leak between cases.
        using var services = AppServices.Build(folder.Root).BuildServiceProvider();

        // GetRequiredService throws for a type with no registration, which fails that theory row.
        Assert.NotNull(services.GetRequiredService(service));
    }

    [Fact]
    public void Sync_writes_the_race_db_named_in_the_program_settings()
    {
        using var folder = new ProgramFolder();
        using var services = AppServices.Build(folder.Root).BuildServiceProvider();

        // The expected path is built from folder.Root, so the check holds whatever temporary root
        // the folder gets.
        Assert.Equal(Path.Combine(folder.Root, "data", "race.db"),
            services.GetRequiredService<ISyncService>().DatabaseFilePath);
    }

    [Fact]
    public async Task The_start_runs_as_a_guest_behind_the_licence_gate()
    {
        using var folder = new ProgramFolder();
        using var services = AppServices.Build(folder.Root).BuildServiceProvider();

        // The start registers the licence services for the stand-in's client; no session is restored.
        var license = services.GetRequiredService<ILicenseService>();
        // A new folder has no stored session, so restoring it must fail.
        Assert.False(await license.TryRestoreSessionAsync());
        Assert.False(license.IsLoggedIn);
        var gate = services.GetRequiredService<IFeatureGateService>();
        Assert.False(gate.IsReviewMode);
        Assert.Equal(RaceAccessMode.FreeLimited, gate.RaceAccess);
        // One assertion covers all three flags; any one of them being true fails it.
        Assert.False(gate.CanWin5 || gate.CanSemiAutoVoting || gate.CanStakingOptimization);
    }
}
