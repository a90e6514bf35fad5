/*
 * Checks three sync rules, each test on its own RaceDb or its own gate with no state shared
 * between tests. The first is that a date-range query includes both of its ends and that an open
 * end stops at the date of an injected clock. The second is that an interrupted setup is found and
 * resumed from its saved start time without a year dialog. The third is that SyncSerializationGate
 * hands out tickets one at a time and can cancel only the ticket that currently holds it.
 */
using GalreMex.Services;
using GalreMex.Services.Query;
using GalreMex.Services.Sync;
using Nordatra.WpfFoundation.ViewModels;

namespace GalreMex.Tests.DataSync;

public class DataSyncRulesTests
{
    [Fact]
    public async Task Race_date_ranges_include_both_ends_and_an_open_end_stops_at_today()
    {
        using var db = new RaceDb();
        foreach (var day in new[] { "20251004", "20251005", "20251011", "20251012" })
        {
            // Syncing four race days one at a time makes 4 Oct the first date and 12 Oct the last
            // date that the range query reports.
            await db.Core.SyncRealtimeRaceCardAsync(day);
        }

        var range = await db.RaceQuery.GetRaceDateRangeAsync();
        Assert.Equal((new DateTime(2025, 10, 4), new DateTime(2025, 10, 12)), (range.Value.MinDate, range.Value.MaxDate));

        // The clock is set well after the sample, so the explicit 5–11 Oct range is not cut short;
        // both end days come back, and 4 and 12 Oct fall outside.
        var later = new RaceQueryService(db.Query, db.Services, () => new DateTime(2025, 12, 1));
        var between = await later.GetRacesByDateRangeAsync(new DateTime(2025, 10, 5), new DateTime(2025, 10, 11));
        Assert.Equal([20251005, 20251011], between.Value.Select(r => r.RaceDate).Distinct());

        // With both ends null, the range runs up to the clock's day: at 9:30 on 11 Oct, the races
        // of that day are kept and the 12 Oct races are left out.
        var onRaceDay = new RaceQueryService(db.Query, db.Services, () => new DateTime(2025, 10, 11, 9, 30, 0));
        var upToNow = await onRaceDay.GetRacesByDateRangeAsync(null, null);
        Assert.Equal([20251004, 20251005, 20251011], upToNow.Value.Select(r => r.RaceDate).Distinct());
    }

    [Fact]
    public async Task An_interrupted_setup_is_detected_and_resumed_from_its_saved_start_without_asking_a_year()
    {
        using var db = new RaceDb();
        // Saving a RACE setup start time without marking it complete is what CheckSyncStatusAsync
        // reads as an unfinished setup, and the sync below resumes from that time, so YearDialogs
        // stays 0.
        await db.Service.SaveSetupFromTimeAsync("RACE", "20250101000000");
        var user = new ScriptedUser();
        var orchestrator = new DataSyncOrchestrator(db.Service, () => new ProgressWindowViewModel(), null, null, db.Availability);
        orchestrator.SetUserInteraction(user);

        await orchestrator.CheckSyncStatusAsync();
        Assert.True(orchestrator.IsSetupIncomplete);
        Assert.Equal("セットアップ継続", orchestrator.SyncButtonText);

        await orchestrator.SyncDataAsync();

        Assert.Equal(0, user.YearDialogs);
        Assert.False(orchestrator.IsSetupIncomplete);
        Assert.True(db.Service.IsSetupCompleted("RACE").Value);
        // Only RACE had a saved start, so TOKU is still not set up after the resume.
        Assert.False(db.Service.IsSetupCompleted("TOKU").Value);
        Assert.Equal(12, db.Service.GetRacesByDate("2025", 1012).Value.Count);
    }

    [Fact]
    public async Task Sync_gate_serialises_tickets_and_cancels_only_the_one_still_held()
    {
        var gate = new SyncSerializationGate();
        var first = await gate.AcquireAsync(CancellationToken.None);
        // This acquire is not awaited; it stays pending while the first ticket holds the gate.
        var waiting = gate.AcquireAsync(CancellationToken.None);
        Assert.False(waiting.IsCompleted);

        // TryCancel succeeds for the ticket holding the gate and signals its token. Disposing that
        // ticket passes the gate to the waiter, whose token is untouched. After that, the released
        // ticket, or a ticket checked against another gate, cannot be cancelled.
        Assert.True(gate.TryCancel(first));
        Assert.True(first.Token.IsCancellationRequested);
        first.Dispose();
        using var second = await waiting;
        Assert.False(second.Token.IsCancellationRequested);
        Assert.False(gate.TryCancel(first));
        Assert.False(new SyncSerializationGate().TryCancel(second));

        using var cts = new CancellationTokenSource();
        // The second ticket is still held by its using, so this acquire waits, and cancelling the
        // caller's token makes it fail with an OperationCanceledException.
        var third = gate.AcquireAsync(cts.Token);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => third);
    }
}
