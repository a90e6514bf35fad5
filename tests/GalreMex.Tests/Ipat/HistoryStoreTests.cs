/*
 * Tests the IPAT vote and deposit history files, each test in its own temporary directory.
 * VoteHistoryStore saves an attempt as pending before the vote runs and completes it with a result
 * afterwards. The tests check how each result kind keeps, updates or removes the entry, and how
 * daily totals and repeat checks read the file. They also check that a corrupt file blocks loading
 * until the loss is acknowledged and that NeverExecutedAttemptJournal finishes a removal that was
 * recorded but not saved. DepositHistoryStore keeps every attempt and tracks whether a balance
 * check has verified it.
 */
using Nordatra.Ipat;

namespace GalreMex.Tests.Ipat;

public sealed class HistoryStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ipat-history-").FullName;

    /// <summary>
    /// xUnit creates a new instance per test, so every test gets and deletes its own directory.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every ticket from this helper carries the date 20240519, so its amounts add up under that
    /// kaisai date.
    /// </summary>
    private static VoteTicket Tansho(int horse, int amount = 100) =>
        new("20240519", "05", 11, TicketType.Tansho, horse, amount);

    [Fact]
    public void Vote_attempt_is_recorded_pending_and_then_completed()
    {
        var store = new VoteHistoryStore(Path.Combine(_dir, "vote-history.json"));

        // The attempt is saved as pending before any result exists, and a pending entry does not
        // count as a successful vote for the race.
        var id = store.BeginAttempt("2024051905011", new[] { Tansho(3, 500) }, DateTime.UtcNow, "model-a");
        Assert.True(store.LoadAll().Single().IsPending);
        Assert.False(store.HasSuccessfulVote("2024051905011"));

        store.CompleteAttempt(id, VoteResult.FromExitCode(0));

        // A second store on the same path reads the completed entry, so completion reaches the
        // file.
        var entry = Assert.Single(new VoteHistoryStore(Path.Combine(_dir, "vote-history.json")).LoadAll());
        Assert.False(entry.IsPending);
        Assert.Equal(VoteResultStatus.Success, entry.Status);
        Assert.Equal(500, store.GetTotalAmountForKaisaiDate("20240519"));
        Assert.True(store.HasSuccessfulVote("2024051905011"));
    }

    [Fact]
    public void An_older_entry_without_ticket_summaries_loads_and_still_counts_its_amount()
    {
        var path = Path.Combine(_dir, "vote-history.json");
        var store = new VoteHistoryStore(path);
        store.CompleteAttempt(store.BeginAttempt("R1", new[] { Tansho(3, 700) }, DateTime.UtcNow), VoteResult.FromExitCode(0));
        // Strips the TicketSummaries array from the saved JSON so the entry looks like one written
        // without ticket details. It still loads, and its amount of 700 still counts toward the
        // date total.
        File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(
            File.ReadAllText(path), "\"TicketSummaries\"\\s*:\\s*\\[[^\\]]*\\],?", ""));

        var entry = Assert.Single(store.LoadAll());
        Assert.True(entry.HasMissingTicketDetails);
        Assert.Equal(700, store.GetTotalAmountForKaisaiDate("20240519"));
    }

    [Fact]
    public void Never_executed_result_removes_the_pending_attempt_but_unknown_keeps_it()
    {
        var store = new VoteHistoryStore(Path.Combine(_dir, "vote-history.json"));
        var refused = store.BeginAttempt("R1", new[] { Tansho(1) }, DateTime.UtcNow);
        var timedOut = store.BeginAttempt("R2", new[] { Tansho(2) }, DateTime.UtcNow);

        // NotInstalled means the vote never ran, so its pending entry is removed. TimedOut may
        // have run, so that entry stays with status Unknown, and no never-executed journal file is
        // left behind.
        store.CompleteAttempt(refused, VoteResult.NotInstalled());
        store.CompleteAttempt(timedOut, VoteResult.TimedOut());

        var entry = Assert.Single(store.LoadAll());
        Assert.Equal("R2", entry.RaceId);
        Assert.Equal(VoteResultStatus.Unknown, entry.Status);
        Assert.Empty(Directory.GetFiles(_dir, "*.never-executed-*"));
    }

    [Fact]
    public void Safe_batch_attempt_refuses_repeats_and_the_daily_cap()
    {
        var store = new VoteHistoryStore(Path.Combine(_dir, "vote-history.json"));
        var items = new[] { new VoteHistoryBatchItem("R1", new[] { Tansho(1, 600) }) };
        // R1 with 600 is recorded under a daily cap of 1000.
        store.BeginBatchAttemptSafely(items, DateTime.UtcNow, null, maxPerDay: 1000, blockExistingRace: true);

        // Refused because R1 already has an entry and blockExistingRace is true, even though no
        // cap is given.
        Assert.Throws<InvalidOperationException>(() =>
            store.BeginBatchAttemptSafely(items, DateTime.UtcNow, null, null, blockExistingRace: true));
        var other = new[] { new VoteHistoryBatchItem("R2", new[] { Tansho(2, 500) }) };
        // Refused because the 600 already recorded plus 500 would be 1100, over the cap of 1000.
        Assert.Throws<InvalidOperationException>(() =>
            store.BeginBatchAttemptSafely(other, DateTime.UtcNow, null, maxPerDay: 1000, blockExistingRace: true));
        // The same ticket on an existing race must be acknowledged by its attempt id.
        Assert.Throws<InvalidOperationException>(() =>
            store.BeginBatchAttemptSafely(items, DateTime.UtcNow, null, null, blockExistingRace: false));
        // Passing the ids of all existing entries acknowledges them, so the same R1 ticket is
        // accepted as one new attempt.
        var acknowledged = store.LoadAll().Select(e => e.Id).ToList();
        Assert.Single(store.BeginBatchAttemptSafely(items, DateTime.UtcNow, null, null, blockExistingRace: false, acknowledged));
    }

    [Fact]
    public void Matching_tickets_compare_race_type_and_combination_but_not_amount()
    {
        var entry = VoteHistoryEntry.Create("R1", new[] { Tansho(3, 100) }, VoteResult.FromExitCode(0), DateTime.UtcNow);

        // Tansho on 3 matches despite 900 against 100, while Tansho on 4 does not, so there is one
        // match.
        Assert.Single(entry.FindMatchingTickets(new[] { Tansho(3, 900), Tansho(4) }));
        entry.TicketSummaries.Add("garbage");
        // An unparsable summary makes matching throw InvalidDataException. ToList enumerates the
        // result so the exception surfaces inside Assert.Throws.
        Assert.Throws<InvalidDataException>(() => entry.FindMatchingTickets(new[] { Tansho(3) }).ToList());
    }

    [Fact]
    public void Corrupt_history_blocks_until_the_loss_is_acknowledged()
    {
        var path = Path.Combine(_dir, "vote-history.json");
        File.WriteAllText(path, "{ not json");
        var store = new VoteHistoryStore(path);

        // The failed load is marked as reported through HistoryReadDiagnostics and a .corrupt file
        // exists beside the history, yet later loads keep failing.
        var error = Assert.ThrowsAny<IOException>(() => store.LoadAll());
        Assert.True(HistoryReadDiagnostics.WasReported(error));
        Assert.True(File.Exists(path + ".corrupt"));
        Assert.ThrowsAny<IOException>(() => store.LoadAll());

        // Acknowledging returns true the first time, after which loading gives an empty history; a
        // second acknowledgement returns false.
        Assert.True(store.AcknowledgeHistoryLoss());
        Assert.Empty(store.LoadAll());
        Assert.True(store.HasAcknowledgedHistoryLoss);
        Assert.False(store.AcknowledgeHistoryLoss());
    }

    [Fact]
    public void Deposit_blocks_until_a_balance_check_marks_it_verified()
    {
        var store = new DepositHistoryStore(Path.Combine(_dir, "deposit-history.json"));
        // A pending deposit counts as unverified. NotInstalled means it never ran, which clears
        // that state.
        var refused = store.BeginAttempt(1000, DateTime.UtcNow);
        Assert.True(store.HasUnverifiedAttempt());
        store.CompleteAttempt(refused, DepositResult.NotInstalled());
        Assert.False(store.HasUnverifiedAttempt());

        // Even a clean exit must be confirmed by a balance check, and so must an unknown result.
        var ok = store.BeginAttempt(2000, DateTime.UtcNow);
        store.CompleteAttempt(ok, DepositResult.FromExitCode(0));
        Assert.True(store.HasUnverifiedAttempt());
        var unsure = store.BeginAttempt(3000, DateTime.UtcNow);
        // CompleteAttempt returns whether the id was found in the history.
        Assert.True(store.CompleteAttempt(unsure, DepositResult.TimedOut()));
        Assert.False(store.CompleteAttempt("missing", DepositResult.TimedOut()));

        // MarkAllVerified clears the flag. All three deposits remain, including the one that never
        // ran, unlike a never-executed vote.
        store.MarkAllVerified();
        Assert.False(store.HasUnverifiedAttempt());
        Assert.Equal(3, store.LoadAll().Count);
    }

    [Fact]
    public void Journal_left_by_an_interrupted_discard_is_applied_on_the_next_load()
    {
        var path = Path.Combine(_dir, "vote-history.json");
        var store = new VoteHistoryStore(path);
        var id = store.BeginAttempt("R1", new[] { Tansho(1) }, DateTime.UtcNow);
        store.BeginAttempt("R2", new[] { Tansho(2) }, DateTime.UtcNow);
        var pending = store.LoadAll().Single(e => e.Id == id);

        // Recorded but never applied, as after a crash between the record and the save.
        var journal = new NeverExecutedAttemptJournal(path);
        // R1 is recorded in the journal as never executed, but the store file is not saved.
        Assert.NotNull(journal.Record(new[] { pending }, VoteFailureReason.MissingCredentials));

        // The next load applies the journal: R1 is gone and R2 remains, the journal file is
        // removed, and one backup file exists.
        var entry = Assert.Single(store.LoadAll());
        Assert.Equal("R2", entry.RaceId);
        Assert.Empty(Directory.GetFiles(_dir, "*.never-executed-*.json"));
        Assert.Single(Directory.GetFiles(_dir, "*.backup-*"));
    }

    [Fact]
    public void Journal_keeps_entries_changed_after_the_record()
    {
        var path = Path.Combine(_dir, "vote-history.json");
        var store = new VoteHistoryStore(path);
        var id = store.BeginAttempt("R1", new[] { Tansho(1) }, DateTime.UtcNow);
        var journal = new NeverExecutedAttemptJournal(path);
        var entries = store.LoadAll().ToList();
        journal.Record(entries, VoteFailureReason.StartFailed);
        // Changing the entry after it was recorded makes it differ from the journal's copy, so
        // Recover keeps it instead of discarding it. The save delegate throws if it is ever
        // called.
        entries[0].TotalAmount = 9900;

        var recovered = journal.Recover(entries, _ => throw new InvalidOperationException("nothing to save"));

        Assert.Equal(id, Assert.Single(recovered).Id);
    }
}
