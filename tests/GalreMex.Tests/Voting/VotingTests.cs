/*
 * Exercises the voting path from the plan gate down to the ipatgo gateway, without reaching a real
 * ipatgo. The gateway points at an empty ipatgo.exe in a temporary folder, credentials come from
 * memory, and vote history is a JSON file in that folder. The tests cover the start container's
 * gate for a guest, the bet slip's allocation and limits, VotingLimitPolicy's proportional
 * reduction, and the confirmation dialog's skip reasons and race-start timing. Outcomes are read
 * from the dialog's VoteExecutionSkipped and VoteAttemptCompleted events and from the history
 * store.
 */
using GalreMex.Services.Voting;
using GalreMex.Tests.Shell;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.ViewModels.Voting;
using Nordatra.Ipat;

namespace GalreMex.Tests.Voting;

public sealed class VotingTests : IDisposable
{
    private const string RaceId = "2024051905021111";
    private readonly string _dir = Directory.CreateTempSubdirectory("voting-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The store starts with credentials filled in, so a dialog has credentials to load; Delete
    /// sets them to null.
    /// </summary>
    private sealed class MemoryCredentialStore : IIpatCredentialStore
    {
        private IpatCredentials? _value = new() { InetId = "AB12CD34", KanyushaNumber = "12345678", AnshoNumber = "1234", PArsNumber = "5678" };
        public void Save(IpatCredentials value) => _value = value;
        public IpatCredentials? Load() => _value;
        public void Delete() => _value = null;
    }

    /// <summary>The program's ipatgo gateway; the gate is the licence's answer (a guest gets false).</summary>
    private IpatGoVotingService Ipat(bool semiAutoVotingAllowed)
    {
        // An empty file is enough to give the gateway an existing path; its licence answer comes
        // from the delegate in the last argument.
        var exe = Path.Combine(_dir, "ipatgo.exe");
        File.WriteAllText(exe, string.Empty);
        return new IpatGoVotingService(exe, "GalreMexTests", new MemoryCredentialStore(), () => semiAutoVotingAllowed);
    }

    /// <summary>
    /// Every call returns a new store on the same vote-history.json path in this test's folder.
    /// </summary>
    private VoteHistoryStore History() => new(Path.Combine(_dir, "vote-history.json"));

    private static VoteTicket Tansho(int horse, int amount) => new("20240519", "05", 11, TicketType.Tansho, horse, amount);

    /// <summary>
    /// The first argument joins RaceId and the horse number; the second Add in the allocation test
    /// shows that adding the same horse again adds nothing.
    /// </summary>
    private static BetSlipEntry Entry(int horse, decimal? odds, double? probability, string kaisaiDate = "20240519") =>
        new($"{RaceId}|{horse}", RaceId, "東京11R", TicketType.Tansho, "単勝", new[] { horse }, $"{horse}",
            kaisaiDate, "05", 11, probability, odds, null, false, null, null, "model", null, "東京");

    private static VotingSettings Settings(VotingLimitSettings? limits) => new() { Limits = limits };

    /// <summary>
    /// The handler is attached as soon as the dialog is built, before any command runs, so no skip
    /// event is missed.
    /// </summary>
    private static List<VoteExecutionSkippedEventArgs> Skips(VoteConfirmationViewModel vm)
    {
        var skips = new List<VoteExecutionSkippedEventArgs>();
        vm.VoteExecutionSkipped += (_, e) => skips.Add(e);
        return skips;
    }

    [Fact]
    public async Task A_guest_is_refused_at_the_gate_and_no_vote_reaches_ipatgo()
    {
        // The start's gate: a vote (and a Win5 vote) and switching on automatic voting stop at the plan.
        using (var folder = new ProgramFolder())
        using (var services = AppServices.Build(folder.Root).BuildServiceProvider())
        {
            // The container is built from the program folder with no Pro plan, so both scopes must
            // report NotProPlan.
            var gateSource = services.GetRequiredService<VotingGateSource>();
            foreach (var scope in new[] { VotingGateScope.ImmediateSubmission, VotingGateScope.ModeActivation })
            {
                var gate = gateSource.Evaluate(scope);
                Assert.Equal(VotingGateBlocker.NotProPlan, gate.Blocker);
                Assert.Equal(VotingGate.NotProPlanReason, gate.DisabledReason);
            }
        }

        // Even a confirmation dialog opened past the gate stops at ipatgo's own gate: the balance
        // query is refused, and nothing is recorded or sent.
        var history = History();
        // Limits are configured (empty, not null) and the licence delegate returns false, so the
        // refusal comes from ipatgo's balance query rather than the limits check.
        var vm = new VoteConfirmationViewModel(new[] { Tansho(3, 100) }, RaceId, null, Ipat(false), history,
            votingSettings: Settings(new VotingLimitSettings()));
        var skips = Skips(vm);
        var attempts = 0;
        vm.VoteAttemptCompleted += (_, _) => attempts++;

        await vm.OkCommand.ExecuteAsync(null);

        // Exactly one skip, BalanceUnavailable, is raised, no attempt completes, and the history
        // records nothing for the race.
        Assert.Equal(VoteSkipReason.BalanceUnavailable, Assert.Single(skips).ReasonCode);
        Assert.Equal(0, attempts);
        Assert.False(history.HasVoteAttempt(RaceId));
    }

    [Fact]
    public void The_bet_slip_allocates_the_total_by_the_chosen_mode()
    {
        var cart = new BetSlipCart();
        // Add returns how many entries were new: 3 the first time, 0 when horse 1 is added again.
        Assert.Equal(3, cart.Add(new[] { Entry(1, 2.0m, 0.5), Entry(2, 4.0m, 0.25), Entry(3, 4.0m, null) }));
        Assert.Equal(0, cart.Add(new[] { Entry(1, 2.0m, 0.5) }));
        var saved = new List<BetSlipAllocationMode>();
        // saved.Add receives each allocation mode the user picks; the clipboard delegate does
        // nothing.
        var vm = new BetSlipViewModel(cart, BetSlipAllocationMode.Equal, saved.Add, setClipboard: _ => { });

        vm.TotalAmountText = "1000";
        // An equal split of 1000 over three lines is 333 each, which is not a multiple of 100. The
        // amounts become 400, 300, 300, still adding up to 1000.
        Assert.Equal(new int?[] { 400, 300, 300 }, vm.Rows.Select(r => r.Amount));
        Assert.Equal(1000, vm.TotalAmount);

        // Equal payout: stake x odds is the same on every line.
        vm.SelectedMode = BetSlipAllocationMode.EqualPayout;
        // Stakes in inverse proportion to odds 2, 4, 4 would be 500, 250, 250. Rounded to 100s
        // they become 500, 300, 200, with payouts of 1000, 1200 and 800.
        Assert.Equal(new int?[] { 500, 300, 200 }, vm.Rows.Select(r => r.Amount));
        // Only the mode change was reported to the callback; setting the total was not.
        Assert.Equal(new[] { BetSlipAllocationMode.EqualPayout }, saved);

        // A line without a probability makes the probability mode unusable.
        vm.SelectedMode = BetSlipAllocationMode.Probability;
        // The third entry has no probability, so Probability mode blocks proceeding and explains
        // why.
        Assert.False(vm.CanProceed);
        Assert.Contains("推定勝率が無い", vm.AmountErrorText);
    }

    [Fact]
    public void The_bet_slip_stops_at_its_limits_and_without_an_open_gate()
    {
        var cart = new BetSlipCart();
        cart.Add(new[] { Entry(1, 2.0m, 0.5), Entry(2, 4.0m, 0.25) });
        var vm = new BetSlipViewModel(cart, BetSlipAllocationMode.Equal, setClipboard: _ => { });

        // A total of 1,000,100 yen is refused, while 1000 is accepted.
        vm.TotalAmountText = "1000100";
        Assert.False(vm.CanProceed);
        vm.TotalAmountText = "1000";
        Assert.True(vm.CanProceed);
        // No voter means no gate, so the slip can be copied but not voted.
        Assert.False(vm.IsVotingAvailable);
        Assert.False(vm.VoteCommand.CanExecute(null));

        // The slip reacts to entries added after it was built: a line on another kaisai date sets
        // MixedKaisaiDateReason.
        cart.Add(new[] { Entry(3, 3.0m, 0.2, kaisaiDate: "20240520") });
        Assert.NotNull(vm.MixedKaisaiDateReason);

        vm.Rows[0].AmountText = "150";
        // An amount of 150 is not in 100-yen units, so the slip shows an error.
        Assert.Contains("100円単位", vm.AmountErrorText);
    }

    [Fact]
    public void Voting_limits_scale_every_ticket_by_one_ratio_and_drop_what_falls_under_100_yen()
    {
        var races = new[]
        {
            new VoteBatchRace(RaceId, "東京11R", null, new[] { Tansho(1, 600), Tansho(2, 400), Tansho(3, 100) }),
        };

        // The per-race cap of 550 against a total of 1100 gives a ratio of 0.5: 600, 400 and 100
        // become 300, 200 and 50. The 50 falls under 100 and is dropped.
        var perRace = VotingLimitPolicy.Apply(races, new VotingLimitSettings { MaxPerRace = 550 }, 0);
        Assert.Equal(new[] { VotingLimitKind.PerRace }, perRace.AppliedLimits);
        Assert.Equal(new[] { 300, 200 }, perRace.Races.Single().Tickets.Select(t => t.Amount));

        // With 1000 already voted and a daily cap of 1000, nothing is left, so every race is
        // dropped. No ticket exceeds the 1000 per-ticket cap, so only PerDay is reported.
        var perDay = VotingLimitPolicy.Apply(races, new VotingLimitSettings { MaxPerDay = 1000, MaxPerTicket = 1000 }, alreadyVotedToday: 1000);
        Assert.Equal(new[] { VotingLimitKind.PerDay }, perDay.AppliedLimits);
        Assert.Empty(perDay.Races);

        // With no limits set, the tickets pass unchanged.
        Assert.False(VotingLimitPolicy.Apply(races, new VotingLimitSettings(), 0).WasReduced);

        // The confirmation dialog shows and sends the reduced tickets.
        var vm = new VoteConfirmationViewModel(races[0].Tickets, RaceId, null, Ipat(true), History(),
            votingSettings: Settings(new VotingLimitSettings { MaxPerTicket = 300 }));
        // A per-ticket cap of 300 against the largest ticket, 600, gives the same 0.5 ratio, so
        // the dialog shows 300 and 200, and the 50 is dropped.
        Assert.Equal(new[] { 300, 200 }, vm.Tickets.Select(t => t.Amount));
        Assert.Contains("比例縮小", vm.NoticeText);
    }

    [Fact]
    public async Task The_confirmation_dialog_reports_why_a_monitored_vote_was_skipped()
    {
        // Null limits count as not configured, and the vote is skipped for that reason.
        var noLimits = new VoteConfirmationViewModel(new[] { Tansho(1, 100) }, RaceId, null, Ipat(true), History(),
            votingSettings: Settings(null));
        var skips = Skips(noLimits);
        await noLimits.OkCommand.ExecuteAsync(null);

        // The maintenance delegate returns true, so the dialog skips the vote before sending.
        var maintenance = new VoteConfirmationViewModel(new[] { Tansho(1, 100) }, RaceId, null, Ipat(true), History(),
            isUnderMaintenance: () => true);
        var maintenanceSkips = Skips(maintenance);
        await maintenance.OkCommand.ExecuteAsync(null);

        var history = History();
        // An attempt is already on record for the race, so a vote on a different horse in the same
        // race is still skipped as AlreadyAttempted.
        history.BeginAttempt(RaceId, new[] { Tansho(1, 100) }, DateTime.UtcNow);
        var duplicate = new VoteConfirmationViewModel(new[] { Tansho(2, 100) }, RaceId, null, Ipat(true), history);
        var duplicateSkips = Skips(duplicate);
        await duplicate.OkCommand.ExecuteAsync(null);

        var cancelled = new VoteConfirmationViewModel(new[] { Tansho(1, 100) }, RaceId, null, Ipat(true), History());
        var cancelSkips = Skips(cancelled);
        // Cancel is a synchronous command; it raises its skip with the race's id.
        cancelled.CancelCommand.Execute(null);

        Assert.Equal(VoteSkipReason.LimitsNotConfigured, Assert.Single(skips).ReasonCode);
        Assert.Equal(VoteSkipReason.UnderMaintenance, Assert.Single(maintenanceSkips).ReasonCode);
        Assert.Equal(VoteSkipReason.AlreadyAttempted, Assert.Single(duplicateSkips).ReasonCode);
        Assert.Equal(VoteSkipReason.UserCanceled, Assert.Single(cancelSkips).ReasonCode);
        Assert.Equal(new[] { RaceId }, cancelSkips[0].RaceIds);
    }

    [Fact]
    public async Task A_monitored_dialog_closes_at_the_race_start_and_defers_when_the_start_moves()
    {
        // The clock delegate reads the local now, so changing now moves the dialog's time.
        var start = new DateTime(2024, 5, 19, 15, 45, 0);
        var now = start.AddMinutes(-2);
        var attempts = 0;
        var vm = new VoteConfirmationViewModel(new[] { Tansho(1, 100) }, RaceId, start, Ipat(true), History(), () => now);
        vm.VoteAttemptCompleted += (_, _) => attempts++;

        // Two minutes before the start, Tick leaves the dialog open; at the start itself it shows
        // the result.
        vm.Tick();
        Assert.False(vm.ShowResult);
        now = start;
        vm.Tick();
        Assert.True(vm.ShowResult);
        Assert.Contains("発走時刻に到達", vm.ResultMessage);

        DateTime? latest = start;
        // This dialog's clock stays five minutes before the original start, while the start-time
        // provider returns whatever latest holds.
        var moved = new VoteConfirmationViewModel(new[] { Tansho(1, 100) }, RaceId, start, Ipat(true), History(),
            () => start.AddMinutes(-5), raceStartTimeProvider: () => latest);
        var skips = Skips(moved);
        latest = start.AddMinutes(10);
        // The start has moved ten minutes later before OK is pressed, so the vote is deferred with
        // RaceStartChanged.
        await moved.OkCommand.ExecuteAsync(null);

        Assert.Equal(VoteSkipReason.RaceStartChanged, Assert.Single(skips).ReasonCode);
        // attempts is wired only to the first dialog, so it confirms that closing at the start
        // completed no attempt.
        Assert.Equal(0, attempts);
    }
}
