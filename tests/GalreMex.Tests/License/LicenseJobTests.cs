/*
 * Runs each licence-area job through the program's real services against the local StandIn server.
 * The jobs are: restoring a session, which falls back to guest; a sign-in the server refuses;
 * announcements filtered by app version; and posting feedback. The StandIn is created per test and
 * disposed afterwards, which removes its temp directory and feedback file.
 */
using System.Net.Http;
using GalreMex.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.License;
using GalreMex.Services.License.Models;

namespace GalreMex.Tests.License;

/// <summary>One test per job of the licence area, through the program's own services against the service stand-in.</summary>
public class LicenseJobTests : IDisposable
{
    private readonly StandIn _standIn = new();

    public void Dispose() => _standIn.Dispose();

    [Fact]
    public async Task LicenceCheckFallsBackToGuestAndGateOpensOnlyGuestFeatures()
    {
        // The session store starts empty, so there is nothing to restore.
        var (license, _) = _standIn.CreateLicenseService();

        Assert.False(await license.TryRestoreSessionAsync());
        // The gate is built after the failed restore and reads the guest entitlement from the
        // licence.
        using var gate = new FeatureGateService(license, false, TimeProvider.System, new RecordingScheduler());

        Assert.Equal("guest", license.CurrentEntitlement!.Plan);
        Assert.False(license.IsLoggedIn);
        Assert.True(gate.CanPredict && gate.CanTrain && gate.CanTrainingData && gate.CanBacktest && gate.CanPastRaceData);
        Assert.False(gate.CanWin5 || gate.CanStakingOptimization || gate.CanSemiAutoVoting);
        Assert.Equal(RaceAccessMode.FreeLimited, gate.RaceAccess);
        Assert.False(gate.HasTrialEndingSoon);
    }

    [Fact]
    public async Task SignInAttemptEndsInTheRefusalMessage()
    {
        var (license, browser) = _standIn.CreateLicenseService();
        using var client = new HttpClient();
        // The "browser" follows the sign-in page's redirect back to the program's loopback callback.
        browser.TestOpenBrowserOverride = url => _ = client.GetAsync(url);

        // The licence server refuses its signing keys, so the program does not start a sign-in it could not check.
        await Assert.ThrowsAsync<HttpRequestException>(() => license.LoginAsync());
        // Calling the browser flow directly gets the server's refusal as an AuthorizationDenied
        // error.
        var error = await Assert.ThrowsAsync<AuthException>(() => browser.AuthenticateAsync());

        Assert.Equal(AuthErrorCode.AuthorizationDenied, error.ErrorCode);
        Assert.Equal("ログインがキャンセルされました", error.Message);
        Assert.False(license.IsLoggedIn);
        Assert.Null(license.GetAccessToken());
    }

    [Fact]
    public async Task AnnouncementsOfTheFileAreShownByPolicyForThisVersion()
    {
        using var client = new AnnouncementClient(new HttpClient(), _standIn.Url);
        // A fixed time makes the announcements' date windows give the same result on every run.
        var now = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);

        var shown = await client.GetEligibleAsync("nordatra-ai-keiba", "1.3.0", "guest", new AnnouncementSettings(), now);
        var afterUpdate = await client.GetEligibleAsync("nordatra-ai-keiba", "1.4.0", "guest", new AnnouncementSettings(), now);

        // At version 1.3.0 both announcements are shown. At 1.4.0 the update notes drop out and
        // the guest campaign stays.
        Assert.Equal(new[] { "2026-12-update-notes", "2026-12-guest-campaign" }, shown.Select(a => a.Id));
        Assert.Equal(new[] { "2026-12-guest-campaign" }, afterUpdate.Select(a => a.Id));
    }

    [Fact]
    public async Task FeedbackPostLandsInTheFile()
    {
        var service = new FeedbackService(_standIn.Url + "/feedback", "GalreMex 1.0.0", "GalreMex");

        // The file holds one JSON object per line, so a single post gives exactly one line.
        Assert.True(await service.SendFeedbackAsync("不具合報告", "予測が止まる", null, "me@example.invalid"));

        var line = Assert.Single(File.ReadAllLines(_standIn.FeedbackFile));
        Assert.Contains("予測が止まる", line);
        Assert.Contains("\"category\":\"不具合報告\"", line);
    }
}
