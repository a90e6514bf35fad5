/*
 * Tests the licence rules directly, without a server. Tokens are built by hand: base64url header,
 * base64url payload and a fixed last part. The parser must reject all of them because none carries
 * a known signing key, yet it can still read the expiry. Entitlement comparisons and the feature
 * gate's response to device states are also tested. A stub licence raises entitlement events by
 * hand, and trial-ending messages and their next-change delays are checked against a fixed server
 * time.
 */
using System.Text;
using GalreMex.Services.License;
using GalreMex.Services.License.Models;

namespace GalreMex.Tests.License;

/// <summary>The rules the licence jobs rest on: token checks, entitlement changes, device states and the trial-ending notice.</summary>
public class LicenseRuleTests
{
    /// <summary>
    /// Every trial end is measured against this fixed time, so the delays come out exact.
    /// </summary>
    private static readonly DateTimeOffset ServerNow = new(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The default payload holds only exp, which is what TryReadExpiry reads.
    /// </summary>
    private static string Token(string headerJson, string payloadJson = "{\"exp\":1800000000}")
        => $"{B64(headerJson)}.{B64(payloadJson)}.c2ln";

    /// <summary>
    /// Base64url encoding: the "=" padding is removed and "+" and "/" become "-" and "_".
    /// </summary>
    private static string B64(string json)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Theory]
    [InlineData("a.b", false)]
    [InlineData("{\"alg\":\"none\",\"kid\":\"k1\"}", false)]
    [InlineData("{\"alg\":\"ES256\"}", false)]
    [InlineData("{\"alg\":\"ES256\",\"kid\":\"k1\"}", true)]
    public void JwtWithoutAKnownSigningKeyIsRejected(string headerOrToken, bool unknownKid)
    {
        var parser = new JwtClaimsParser(new JwksProvider(new HttpClient(), "http://localhost"), new DeviceIdProvider());
        var token = headerOrToken.StartsWith('{') ? Token(headerOrToken) : headerOrToken;

        var result = parser.Parse(token);

        Assert.Equal(JwtParseStatus.Invalid, result.Status);
        Assert.Null(result.Entitlement);
        Assert.Equal(unknownKid, result.IsUnknownKid);
        // Expiry is read from the payload even when the header "{}" names no algorithm.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1800000000), parser.TryReadExpiry(Token("{}")));
    }

    [Fact]
    public void EntitlementFromAnUncheckedTokenIsGuest()
    {
        var service = new EntitlementService(new JwtClaimsParser(new JwksProvider(new HttpClient(), "http://localhost"), new DeviceIdProvider()));

        // An empty token counts as signed out. A token that cannot be checked gives a guest
        // fallback instead.
        Assert.True(service.GetEntitlementsFromJwt("").IsSignedOut);
        var fallback = service.GetEntitlementsFromJwt(Token("{\"alg\":\"ES256\",\"kid\":\"k1\"}"));
        Assert.Equal("guest", fallback.Plan);
        Assert.True(fallback.IsFallback);
    }

    [Fact]
    public void DowngradeIsALostProPlanOrANewlyRestrictedDevice()
    {
        var pro = new EntitlementResponse { Plan = "pro", DeviceStatus = "authorized" };
        var guest = EntitlementResponse.CreateSignedOutGuest();

        // Going from pro to guest is a downgrade, and so is going from guest to a device error. A
        // guest fallback is not, and two signed-out guests give the same grant.
        Assert.True(EntitlementComparer.IsDowngrade(pro, guest));
        Assert.True(EntitlementComparer.IsDowngrade(guest, EntitlementResponse.CreateDeviceErrorFallback()));
        Assert.False(EntitlementComparer.IsDowngrade(guest, pro));
        Assert.False(EntitlementComparer.IsDowngrade(guest, EntitlementResponse.CreateGuestFallback()));
        Assert.True(EntitlementComparer.IsSameGrant(guest, EntitlementResponse.CreateSignedOutGuest()));
    }

    [Fact]
    public void GateClosesForADeviceErrorAndKeepsGuestFeaturesForATrialBlockedDevice()
    {
        var license = new StubLicense();
        // The gate updates from the stub's EntitlementChanged events.
        using var gate = new FeatureGateService(license, false, TimeProvider.System, new RecordingScheduler());

        // A device error closes every feature and all race access.
        license.Raise(EntitlementResponse.CreateDeviceErrorFallback());
        Assert.False(gate.CanPredict || gate.CanTrain || gate.CanBacktest || gate.CanWin5 || gate.CanSemiAutoVoting);
        Assert.Equal(RaceAccessMode.None, gate.RaceAccess);

        // A pro plan on a trial-blocked device gets only the guest feature set and limited race
        // access.
        license.Raise(new EntitlementResponse { Plan = "pro", DeviceStatus = "trial_blocked" });
        Assert.True(gate.IsTrialDeviceBlocked && gate.CanPredict);
        Assert.False(gate.CanWin5 || gate.CanStakingOptimization || gate.CanSemiAutoVoting);
        Assert.Equal(RaceAccessMode.FreeLimited, gate.RaceAccess);
    }

    [Fact]
    public void TrialEndingNoticeStartsThreeDaysBeforeTheEndAndCountsDown()
    {
        // TrialEnd is stored as a round-trip "O" string measured from ServerNow.
        EntitlementResponse Trial(TimeSpan left, bool cancels = false, string plan = "pro") => new()
        {
            Plan = plan,
            ServerTime = ServerNow,
            TrialEnd = (ServerNow + left).ToString("O"),
            TrialCancelAtPeriodEnd = cancels,
        };

        Assert.Null(TrialEndingNotification.CreateMessage(Trial(TimeSpan.FromDays(5)), ServerNow));
        // With 5 days left the notice window opens in 2 days, when 3 days remain.
        Assert.Equal(TimeSpan.FromDays(2), TrialEndingNotification.GetNextTransitionDelay(Trial(TimeSpan.FromDays(5)), ServerNow));

        var soon = Trial(TimeSpan.FromHours(60));
        // 60 hours is 2.5 days and is shown as "あと3日". The next change is 12 hours later, when 48
        // hours are left.
        Assert.Contains("あと3日", TrialEndingNotification.CreateMessage(soon, ServerNow));
        Assert.Equal(TimeSpan.FromHours(12), TrialEndingNotification.GetNextTransitionDelay(soon, ServerNow));
        Assert.Contains("利用できなくなります", TrialEndingNotification.CreateMessage(Trial(TimeSpan.FromHours(60), cancels: true), ServerNow));

        // A guest plan gets no notice. A trial that has already ended gives no delay and counts as
        // no upcoming end.
        Assert.Null(TrialEndingNotification.CreateMessage(Trial(TimeSpan.FromHours(60), plan: "guest"), ServerNow));
        Assert.Null(TrialEndingNotification.GetNextTransitionDelay(Trial(TimeSpan.FromHours(-1)), ServerNow));
        Assert.False(TrialEndingNotification.HasUpcomingTrialEnd(Trial(TimeSpan.FromHours(-1))));
    }

    /// <summary>Hands the gate entitlements as the licence service would announce them.</summary>
    private sealed class StubLicense : ILicenseService
    {
        public event EventHandler<EntitlementResponse>? EntitlementChanged;
        /// <summary>
        /// Handlers run synchronously, so the gate has updated by the time Raise returns.
        /// </summary>
        public void Raise(EntitlementResponse entitlement) => EntitlementChanged?.Invoke(this, entitlement);
        public bool IsLoggedIn => false;
        public EntitlementResponse? CurrentEntitlement => null;
        public string? CurrentEmail => null;
        public Task<bool> TryRestoreSessionAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task LoginAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task LogoutAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<LicenseRefreshOutcome> RefreshEntitlementsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public string? GetAccessToken() => null;
        public string? GetDeviceRegistrationCodeVerifier() => null;
        public Task NotifyTrialDeviceBlockedAsync(string expectedAccountEmail, CancellationToken ct = default) => throw new NotSupportedException();
        public Task NotifyLocalDeviceRegistrationAsync(bool isRegistered, string expectedAccountEmail, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
