/*
 * Runs the data-sync jobs end to end over the sample data. The jobs are the first-start setup
 * followed by a differential sync, the refusal when no data folder is set, cleanup of temporary
 * records, a realtime sync of one day, and the race-day notices that reach the prediction tab.
 * Tests use either a RaceDb with its own temporary database or the program's full service
 * collection in a ProgramFolder. The two Orchestrator overloads wire a DataSyncOrchestrator to
 * whichever one is in use and attach a ScriptedUser that confirms every dialog.
 */
using GalreMex.Services;
using GalreMex.Tests.Shell;
using JvLinkWrapper.Core;
using Microsoft.Extensions.DependencyInjection;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Sync;
using GalreMex.Services.WeeklyPrediction;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol;
using JvLinkWrapper.Protocol.Messages;
using Nordatra.WpfFoundation.Threading;
using Nordatra.WpfFoundation.ViewModels;
using GalreMex.Tests.Prediction;

namespace GalreMex.Tests.DataSync;

public class RaceDataJobsTests
{
    /// <summary>
    /// A race of 4 Oct 2025 in the sample, whose horses, odds, payout, weights and event notices
    /// the tests look up.
    /// </summary>
    private const string RaceId = "2025100405040101";

    private static DataSyncOrchestrator Orchestrator(RaceDb db, ScriptedUser user)
    {
        // Unlike the other overload, this one gives no MaintenanceState (the fourth argument is
        // null) and no bridge, so it suits tests that never meet maintenance.
        var orchestrator = new DataSyncOrchestrator(db.Service, () => new ProgressWindowViewModel(), null, null, db.Availability);
        orchestrator.SetUserInteraction(user);
        return orchestrator;
    }

    /// <summary>The data-sync page's orchestrator as AddDataSync builds it (its progress window is WPF's, so made here).</summary>
    private static DataSyncOrchestrator Orchestrator(IServiceProvider services, ScriptedUser user)
    {
        // MaintenanceState and MaintenanceStateBridge are taken with GetService, so they are null
        // if the collection lacks them; the race data service and the availability are required.
        var orchestrator = new DataSyncOrchestrator(services.GetRequiredService<IRaceDataService>(), () => new ProgressWindowViewModel(),
            null, services.GetService<MaintenanceState>(), services.GetRequiredService<IJvLinkAvailability>(),
            services.GetService<MaintenanceStateBridge>());
        orchestrator.SetUserInteraction(user);
        return orchestrator;
    }

    [Fact]
    public async Task The_start_check_runs_the_first_setup_which_fills_the_race_db_and_the_browser_queries_read_a_day_back()
    {
        using var folder = new ProgramFolder();
        using var services = AppServices.Build(folder.Root).BuildServiceProvider();
        Assert.True(services.GetRequiredService<IJvLinkAvailability>().IsAvailable);
        var data = services.GetRequiredService<IRaceDataService>();
        var user = new ScriptedUser();
        var orchestrator = Orchestrator(services, user);
        // Counts SyncCompleted raises: 1 after the start check's setup and 2 after the later
        // differential sync.
        var completed = 0;
        orchestrator.SyncCompleted += () => completed++;

        // The start's status check finds an empty race DB and runs the first setup for the chosen year.
        Assert.True(orchestrator.CanSyncData());
        // On an empty race DB, this status check runs the whole setup itself and asks the
        // ScriptedUser for the year once, which answers 2025.
        await orchestrator.CheckSyncStatusAsync();

        Assert.Equal(1, completed);
        Assert.False(orchestrator.IsSetupIncomplete);
        Assert.All(DataSyncOrchestrator.SetupDataSpecs, spec => Assert.True(data.IsSetupCompleted(spec).Value));
        Assert.Equal(["2025"], data.GetAvailableYears().Value);
        // Only the four sample race days exist, given as month-day numbers.
        Assert.Equal([1004, 1005, 1011, 1012], data.GetAvailableMonthDays("2025").Value);
        var races = data.GetRacesByDate("2025", 1004).Value;
        Assert.Equal(12, races.Count);
        Assert.Contains(races, r => r.Id == RaceId);
        Assert.Equal(11, data.GetHorsesByRaceId(RaceId).Value.Count);
        Assert.NotNull(data.GetLatestO1Odds(RaceId).Value);
        Assert.NotNull(data.GetPayoutByRaceId(RaceId).Value);

        // A second sync is differential: every spec is set up, so no year is asked and the data stays.
        await orchestrator.SyncDataAsync();
        Assert.Equal(2, completed);
        // YearDialogs is still 1 from the first setup, which shows that the second sync asked for
        // no year.
        Assert.Equal(1, user.YearDialogs);
        Assert.Equal(12, data.GetRacesByDate("2025", 1004).Value.Count);
    }

    [Fact]
    public async Task Without_a_data_folder_the_start_finds_no_jv_link_and_a_sync_is_refused_with_guidance()
    {
        using var folder = new ProgramFolder();
        // An empty JvLinkDataDirectory in the user settings leaves the program with no data
        // folder, so availability is already false when the services are built.
        File.WriteAllText(folder.PathOf("user-settings.json"), """{ "Paths": { "JvLinkDataDirectory": "" } }""");
        using var services = AppServices.Build(folder.Root).BuildServiceProvider();
        var availability = services.GetRequiredService<IJvLinkAvailability>();
        var user = new ScriptedUser();
        var orchestrator = Orchestrator(services, user);

        Assert.False(availability.IsAvailable);
        Assert.Equal(-1014, availability.UnavailableNotice.ErrorCode);
        Assert.False(availability.UnavailableNotice.CanOpenSettings);
        Assert.False(orchestrator.CanSyncData());
        await orchestrator.SyncDataAsync();

        // The start's notice carries -1014 and offers no settings shortcut, while the refused sync
        // passes -1011 to the error dialog. No year or progress dialog is shown, and RACE stays
        // not set up.
        Assert.Equal([-1011], user.JvLinkErrors);
        Assert.Equal(0, user.YearDialogs + user.ProgressDialogs);
        Assert.False(services.GetRequiredService<IRaceDataService>().IsSetupCompleted("RACE").Value);
    }

    [Fact]
    public async Task Cleanup_removes_temporary_records_of_confirmed_races_and_keeps_the_races()
    {
        using var db = new RaceDb();
        // A race card and horse weights for 4 Oct give the cleanup temporary records to remove.
        // The status then reports a total of 12 deleted, RaceId has no weights left, and all 12
        // races of the day remain.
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
        // The service is built over the RaceDb's own client, query, gate and availability, and the
        // DB holds no O1 odds for RaceId before the call.
        var rcvn = new RcvnSyncService(db.Core, db.Query, db.Gate, db.Availability);
        Assert.Null(db.Service.GetLatestO1Odds(RaceId).Value);

        // Passing one 4 Oct race is enough for the realtime sync to store both its O1 odds and its
        // horse weights, with no blocking error code.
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
    public async Task Race_day_notices_of_the_data_folder_reach_the_prediction_tab_from_the_start_which_shows_them_until_dismissed()
    {
        using var folder = new ProgramFolder();
        // The prediction tab's UI services as App adds them, in their non-WPF form.
        using var services = PredictionPageTests.PageServices(folder);
        // A full sync first fills the race DB. The realtime weights and meeting records of 4 Oct
        // are then fetched straight through the client, so the notices refer to races that exist.
        await Orchestrator(services, new ScriptedUser()).SyncDataAsync();
        var jvLink = services.GetRequiredService<JvLinkCoreClient>();
        await jvLink.SyncRealtimeHorseWeightAsync("20251004");
        await jvLink.SyncRealtimeRaceMeetingAsync("20251004");
        var notices = PredictionPageTests.Page(services).Notifications;

        // As the tab's activation starts the event watch.
        await notices.EnsureStartedAsync();

        // PendingEvents is the live list, as the Assert.Empty on this same reference after
        // ClearPendingEvents shows.
        var events = notices.PendingEvents;
        // Every weight, jockey change, weather, course change and scratch of the sample; payouts and
        // start-time changes are no prediction events.
        Assert.Equal(48 + 8 + 8 + 4 + 8, events.Count);
        // The counted events add up to 76, and a weight event carries the horse-weight record of
        // its own race.
        Assert.Equal(RaceId, events.First(e => e.RaceId == RaceId && e.HorseWeights != null).HorseWeights!.RaceId);
        Assert.Contains(events, e => e.Description == "2025/10/04 東京3R 1番 騎手変更: 鳴海→星野原翔");

        // The tab's notice: a warning that names the latest races and offers a new prediction.
        Assert.True(notices.ShowEventNotification);
        Assert.Equal(("⚠", "再予測"), (notices.EventNotificationGlyph, notices.EventNotificationActionLabel));
        // The message starts with the latest race, 12 Oct Tokyo 2R, and its kinds of change, with
        // further races after the slash.
        Assert.StartsWith("未反映情報（当日変更あり）: 2025/10/12 東京2R: 馬体重発表・出走取消・競走除外 / ", notices.EventNotificationMessage);

        notices.ClearPendingEvents();
        Assert.False(notices.ShowEventNotification);
        Assert.Empty(events);
        notices.Dispose();
    }
}
