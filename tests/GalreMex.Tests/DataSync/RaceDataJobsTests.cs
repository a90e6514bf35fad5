using GalreMex.Services;
using GalreMex.Services.Events;
using GalreMex.Services.Sync;
using GalreMex.Services.WeeklyPrediction;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol;
using JvLinkWrapper.Protocol.Messages;
using Nordatra.WpfFoundation.Threading;
using Nordatra.WpfFoundation.ViewModels;

namespace GalreMex.Tests.DataSync;

public class RaceDataJobsTests
{
    private const string RaceId = "2025100405040101";

    private static DataSyncOrchestrator Orchestrator(RaceDb db, ScriptedUser user)
    {
        var orchestrator = new DataSyncOrchestrator(db.Service, () => new ProgressWindowViewModel(), null, null, db.Availability);
        orchestrator.SetUserInteraction(user);
        return orchestrator;
    }

    [Fact]
    public async Task Setup_sync_fills_the_race_db_and_the_browser_queries_read_a_day_back()
    {
        using var db = new RaceDb();
        var user = new ScriptedUser();
        var orchestrator = Orchestrator(db, user);
        var completed = 0;
        orchestrator.SyncCompleted += () => completed++;

        await orchestrator.SyncDataAsync();

        Assert.Equal(1, completed);
        Assert.False(orchestrator.IsSetupIncomplete);
        Assert.All(DataSyncOrchestrator.SetupDataSpecs, spec => Assert.True(db.Service.IsSetupCompleted(spec).Value));
        Assert.Equal(["2025"], db.Service.GetAvailableYears().Value);
        Assert.Equal([1004, 1005, 1011, 1012], db.Service.GetAvailableMonthDays("2025").Value);
        var races = db.Service.GetRacesByDate("2025", 1004).Value;
        Assert.Equal(12, races.Count);
        Assert.Contains(races, r => r.Id == RaceId);
        Assert.Equal(11, db.Service.GetHorsesByRaceId(RaceId).Value.Count);
        Assert.NotNull(db.Service.GetLatestO1Odds(RaceId).Value);
        Assert.NotNull(db.Service.GetPayoutByRaceId(RaceId).Value);

        // A second sync is differential: every spec is set up, so no year is asked and the data stays.
        await orchestrator.SyncDataAsync();
        Assert.Equal(2, completed);
        Assert.Equal(12, db.Service.GetRacesByDate("2025", 1004).Value.Count);
    }

    [Fact]
    public async Task Cleanup_removes_temporary_records_of_confirmed_races_and_keeps_the_races()
    {
        using var db = new RaceDb();
        await db.Core.SyncRealtimeRaceCardAsync("20251004");
        await db.Core.SyncRealtimeHorseWeightAsync("20251004");
        var user = new ScriptedUser();
        var orchestrator = Orchestrator(db, user);

        await orchestrator.CleanupTemporaryRecordsAsync();

        Assert.StartsWith("削除・容量回収完了: 合計 12 件", orchestrator.StatusMessage);
        Assert.Null(db.Service.GetHorseWeightsByRaceId(RaceId).Value);
        Assert.Equal(12, db.Service.GetRacesByDate("2025", 1004).Value.Count);
    }

    [Fact]
    public async Task Realtime_sync_of_one_day_stores_the_odds_of_its_races()
    {
        using var db = new RaceDb();
        var rcvn = new RcvnSyncService(db.Core, db.Query, db.Gate, db.Availability);
        Assert.Null(db.Service.GetLatestO1Odds(RaceId).Value);

        var result = await rcvn.SyncRealtimeDataAsync([new RA { Id = RaceId, RaceDate = 20251004 }]);

        Assert.True(result.IsSuccess);
        Assert.True(result.Value.OddsSuccessCount > 0);
        Assert.Null(result.Value.BlockingErrorCode);
        var odds = db.Service.GetLatestO1Odds(RaceId).Value;
        Assert.NotNull(odds);
        Assert.Equal(RaceId, odds!.RaceId);
        Assert.NotNull(db.Service.GetHorseWeightsByRaceId(RaceId).Value);
    }

    [Fact]
    public async Task A_weight_announcement_raises_a_prediction_event_carrying_the_stored_weights()
    {
        using var db = new RaceDb();
        await db.Core.SyncRealtimeHorseWeightAsync("20251004");
        var source = new ManualEventSource();
        var handler = new PredictionEventHandler(new EventService(source, db.Query, db.Availability), new InlineDispatcher());
        PredictionEventInfo? raised = null;
        handler.PredictionEventReceived += (_, e) => raised = e;
        await handler.StartAsync();

        source.Raise(EventType.WeightAnnounced, RaceId);
        source.Raise(EventType.WeightAnnounced, "not-a-race-id");

        Assert.NotNull(raised);
        Assert.Equal(RaceId, raised!.RaceId);
        Assert.Equal(RaceId, raised.HorseWeights?.RaceId);
        Assert.Single(handler.PendingEvents);
    }

    private sealed class ManualEventSource : IJvLinkEventSource
    {
        public event EventHandler<JvLinkEventArgs>? EventReceived;
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public void Raise(EventType type, string key) => EventReceived?.Invoke(this, new JvLinkEventArgs(type, key));
    }

    private sealed class InlineDispatcher : IDispatcher
    {
        public void BeginInvoke(Action action) => action();
        public void Invoke(Action action) => action();
        public bool CheckAccess() => true;
    }
}
