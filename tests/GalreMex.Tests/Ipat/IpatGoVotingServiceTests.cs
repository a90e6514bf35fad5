/*
 * Tests how the IPAT voting service turns down calls, and in what order, along with the small
 * parsers and validators it uses. Each service gets a permission delegate, a credential store held
 * in memory and an executable path. The path is either an empty file in a per-test temp directory
 * or a path that does not exist. The refusal tests show the checks run in a fixed order: the
 * permission gate first, then credentials, then installation, then ticket checks. Credential
 * validation, installation detection and stat.ini parsing are tested directly, with no service
 * involved.
 */
using Nordatra.Ipat;

namespace GalreMex.Tests.Ipat;

public sealed class IpatGoVotingServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp directory, and
    /// Dispose deletes that directory with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ipatgo-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The primary-constructor parameter is the store's only state, so Save and Delete replace it
    /// in place. Loads counts reads so a test can prove the credentials were never fetched.
    /// </summary>
    private sealed class MemoryCredentialStore(IpatCredentials? credentials) : IIpatCredentialStore
    {
        public int Loads { get; private set; }
        public void Save(IpatCredentials value) => credentials = value;
        public IpatCredentials? Load() { Loads++; return credentials; }
        public void Delete() => credentials = null;
    }

    /// <summary>
    /// Every field meets the format rules checked in the validation theory: eight alphanumerics,
    /// eight digits and four digits. The first InlineData row uses the same values and expects no
    /// error.
    /// </summary>
    private static IpatCredentials Complete() => new()
    {
        InetId = "AB12CD34", KanyushaNumber = "12345678", AnshoNumber = "1234", PArsNumber = "5678",
    };

    /// <summary>
    /// Detection treats this empty file as an installed program (see the Detect assertion below),
    /// so a test can get past the installation check without a working executable.
    /// </summary>
    private string InstalledExe()
    {
        var path = Path.Combine(_dir, "ipatgo.exe");
        File.WriteAllText(path, string.Empty);
        return path;
    }

    /// <summary>
    /// The race is fixed to one date, course "05" and race 11. The default of 100 yen is the
    /// smallest amount the ticket tests accept.
    /// </summary>
    private static VoteTicket Tansho(int horse, int amount = 100) =>
        new("20240519", "05", 11, TicketType.Tansho, horse, amount);

    [Fact]
    public async Task Closed_gate_refuses_every_call_before_reading_credentials()
    {
        var store = new MemoryCredentialStore(Complete());
        // The last argument is the permission gate, and here it always answers no.
        var service = new IpatGoVotingService(InstalledExe(), "GalreMexTests", store, () => false);

        var vote = await service.SubmitAsync(new[] { Tansho(1) });
        var win5 = await service.SubmitWin5Async(new Win5VoteTicket("20240519", new[] { new[] { 1 }, new[] { 2 }, new[] { 3 }, new[] { 4 }, new[] { 5 } }, 100));
        var deposit = await service.DepositAsync(1000);
        var balance = await service.QueryBalanceAsync();

        Assert.Equal(VoteFailureReason.NotPermitted, vote.Reason);
        Assert.True(vote.IsNeverExecuted);
        Assert.Equal(VoteFailureReason.NotPermitted, win5.Reason);
        Assert.Equal(VoteFailureReason.NotPermitted, deposit.Reason);
        Assert.Equal(VoteResultStatus.Failure, balance.Status);
        Assert.Equal(IpatGateMessages.VotingNotPermitted, balance.Message);
        // Zero loads after all four operations shows that the gate is checked before the
        // credential store is read.
        Assert.Equal(0, store.Loads);
    }

    [Fact]
    public async Task Missing_or_incomplete_credentials_are_refused()
    {
        var none = new IpatGoVotingService(InstalledExe(), "GalreMexTests", new MemoryCredentialStore(null), () => true);
        // Only InetId is set, so incomplete credentials are refused the same way as having none.
        var partial = new IpatGoVotingService(InstalledExe(), "GalreMexTests",
            new MemoryCredentialStore(new IpatCredentials { InetId = "AB12CD34" }), () => true);

        Assert.Equal(VoteFailureReason.MissingCredentials, (await none.SubmitAsync(new[] { Tansho(1) })).Reason);
        Assert.Equal(VoteFailureReason.MissingCredentials, (await partial.DepositAsync(1000)).Reason);
        Assert.Equal(VoteResultStatus.Failure, (await partial.QueryBalanceAsync()).Status);
    }

    [Fact]
    public async Task Absent_executable_is_reported_as_not_installed()
    {
        // Credentials are complete and the gate is open, so the missing directory is the only
        // reason to fail.
        var service = new IpatGoVotingService(Path.Combine(_dir, "missing", "ipatgo.exe"), "GalreMexTests",
            new MemoryCredentialStore(Complete()), () => true);

        Assert.Equal(VoteFailureReason.NotInstalled, (await service.SubmitAsync(new[] { Tansho(1) })).Reason);
        Assert.Equal(VoteFailureReason.NotInstalled, (await service.DepositAsync(1000)).Reason);
        Assert.Equal(IpatGateMessages.IpatGoNotInstalled, (await service.QueryBalanceAsync()).Message);
    }

    [Fact]
    public async Task Duplicate_lines_and_an_oversized_total_are_refused_before_launch()
    {
        var service = new IpatGoVotingService(InstalledExe(), "GalreMexTests", new MemoryCredentialStore(Complete()), () => true);

        // Two identical lines make a duplicate. Each line in the second call is a valid ticket,
        // but together they total 1,100,000 yen, which goes over the service's amount limit.
        var duplicate = await service.SubmitAsync(new[] { Tansho(1), Tansho(1) });
        var tooMuch = await service.SubmitAsync(new[] { Tansho(1, 600_000), Tansho(2, 500_000) });

        Assert.Equal(VoteFailureReason.DuplicateTickets, duplicate.Reason);
        Assert.Equal(VoteFailureReason.AmountLimitExceeded, tooMuch.Reason);
        // An amount of 150 throws instead of returning a refusal result, unlike every other check
        // in this test.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.DepositAsync(150));
    }

    [Fact]
    public void Installation_falls_back_to_the_default_path()
    {
        // A whitespace-only path counts as no path, so the default path is used for the given
        // program name.
        var result = IpatGoInstallation.Detect(" ", "GalreMexTests");

        Assert.Equal(IpatGoPaths.DefaultExecutablePath("GalreMexTests"), result.ResolvedExecutablePath);
        Assert.True(IpatGoInstallation.Detect(InstalledExe(), "GalreMexTests").IsInstalled);
    }

    [Theory]
    [InlineData("AB12CD34", "12345678", "1234", "5678", null)]
    [InlineData("AB12CD3", "12345678", "1234", "5678", "INET-ID は英数字8桁で入力してください。")]
    [InlineData("AB12CD34", "1234567X", "1234", "5678", "加入者番号は数字8桁で入力してください。")]
    [InlineData("AB12CD34", "12345678", "123", "5678", "暗証番号は数字4桁で入力してください。")]
    [InlineData("AB12CD34", "12345678", "1234", "", "INET-ID・加入者番号・暗証番号・P-ARS番号をすべて入力してください。")]
    public void Credentials_are_validated_before_saving(string inetId, string kanyusha, string ansho, string pars, string? error)
    {
        var credentials = new IpatCredentials { InetId = inetId, KanyushaNumber = kanyusha, AnshoNumber = ansho, PArsNumber = pars };

        // A null result means the credentials are valid. An empty P-ARS number gives the "fill in
        // every field" message instead of a format message.
        Assert.Equal(error, credentials.GetValidationError());
    }

    [Fact]
    public void Stat_ini_gives_the_limits_only_inside_a_stat_section()
    {
        // "limit_vote_count=1,000" contains a comma and does not parse, so the count stays null.
        // total_repayment is under [other], so it is ignored. The date and time lines are combined
        // into QueriedAt.
        var stat = IpatStatIni.Parse(new[]
        {
            "[stat]", "date=2024/05/19", "time=10:15:00", "limit_vote_amount=12300", "limit_vote_count=1,000", "[other]", "total_repayment=5",
        });

        Assert.NotNull(stat);
        Assert.Equal(12300m, stat!.LimitVoteAmount);
        Assert.Null(stat.LimitVoteCount);
        Assert.Null(stat.TotalRepayment);
        Assert.Equal(new DateTime(2024, 5, 19, 10, 15, 0), stat.QueriedAt);
        // Without a [stat] header no key is read, and Parse returns null.
        Assert.Null(IpatStatIni.Parse(new[] { "limit_vote_amount=100" }));
        Assert.Equal(12300m, IpatBalanceResult.Succeeded(stat).LimitVoteAmount);
    }
}
