using GalreMex.Services;
using GalreMex.Services.Sync;
using GalreMex.Services.Voting;
using GalreMex.Tests.Shell;
using Microsoft.Extensions.DependencyInjection;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.ViewModels;

namespace GalreMex.Tests.DataSync;

/// <summary>
/// JRA-VAN's server maintenance, played by a MAINTENANCE file in the stand-in's data folder: the data-sync
/// page's orchestrator as AddDataSync makes it, with the progress window's view model App would add.
/// </summary>
public class MaintenanceJobTests
{
    [Fact]
    public async Task While_the_server_is_in_maintenance_a_sync_stops_in_maintenance_and_votes_wait_until_the_next_sync()
    {
        using var folder = new ProgramFolder();
        var collection = AppServices.Build(folder.Root);
        collection.AddSingleton<IWindowFactory>(sp => new WindowFactory(sp));
        collection.AddSingleton<Func<ProgressWindowViewModel>>(() => new ProgressWindowViewModel());
        await using var services = collection.BuildServiceProvider();
        var orchestrator = services.GetRequiredService<DataSyncOrchestrator>();
        orchestrator.SetUserInteraction(new ScriptedUser());
        var gate = services.GetRequiredService<VotingGateSource>();
        var maintenance = Path.Combine(folder.PathOf("sample-data"), "MAINTENANCE");

        File.WriteAllText(maintenance, "");
        await orchestrator.SyncDataAsync();
        Assert.Equal("メンテナンス中", orchestrator.StatusMessage);
        Assert.Equal(VotingGate.UnderMaintenanceReason, gate.Evaluate(VotingGateScope.ImmediateSubmission).DisabledReason);

        // Once the server answers again, the next sync (resuming the setup) ends it: a guest stops at the plan again.
        File.Delete(maintenance);
        await orchestrator.SyncDataAsync();
        Assert.StartsWith("セットアップ完了", orchestrator.StatusMessage);
        Assert.False(services.GetRequiredService<MaintenanceState>().IsUnderMaintenance);
        Assert.Equal(VotingGateBlocker.NotProPlan, gate.Evaluate(VotingGateScope.ImmediateSubmission).Blocker);
    }
}
