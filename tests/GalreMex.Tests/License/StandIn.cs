/*
 * Starts the StandIn server on a free loopback port, with the announcements file from the test
 * output folder and a new feedback file in a temp directory. It also wires the program's licence
 * services the way the program does, but with sessions kept in memory and every URL pointed at the
 * server. RecordingScheduler stores the delay the gate asks for and never runs the callback, so
 * the tests can read the delay without a timer.
 */
using System.Net;
using System.Net.Sockets;
using GalreMex.Services.License;
using GalreMex.Services.License.Models;
using ServiceStandIn;

namespace GalreMex.Tests.License;

/// <summary>The service stand-in on a free local port, with its announcements file and a fresh feedback file.</summary>
public sealed class StandIn : IDisposable
{
    private readonly StandInServer _server;
    private readonly string _dir = Directory.CreateTempSubdirectory("standin").FullName;

    public StandIn()
    {
        // Port 0 lets the operating system choose a free port. The listener is stopped so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://localhost:{port}";
        FeedbackFile = Path.Combine(_dir, "feedback.jsonl");
        // The listening prefix ends in "/", and feedback is written to the file returned by
        // FeedbackFile.
        _server = new StandInServer(Url + "/", Path.Combine(System.AppContext.BaseDirectory, "announcements.json"), FeedbackFile);
    }

    public string Url { get; }
    public string FeedbackFile { get; }

    /// <summary>The program's licence services joined as the program joins them, pointed at the stand-in.</summary>
    public (LicenseService License, BrowserAuthService Browser) CreateLicenseService()
    {
        // The same JwksProvider goes to both the parser and LicenseService.
        var jwks = new JwksProvider(new HttpClient(), Url);
        var parser = new JwtClaimsParser(jwks, new DeviceIdProvider());
        var browser = new BrowserAuthService(Url, "stand-in-key", "galremex-desktop", authTimeoutSeconds: 30);
        var session = new OAuthSessionClient(Url, "stand-in-key", "galremex-desktop", new MemorySessions());
        return (new LicenseService(browser, session, new EntitlementService(parser), parser, jwks), browser);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Sessions live only in this object, so each licence service starts signed out.
    /// </summary>
    private sealed class MemorySessions : ISessionPersistence
    {
        private AuthSession? _session;
        public void SaveSession(AuthSession session) => _session = session;
        public AuthSession? LoadSession() => _session;
        public void DestroySession() => _session = null;
    }
}

/// <summary>Records the trial-ending refresh the gate schedules instead of running a UI timer.</summary>
public sealed class RecordingScheduler : ITrialEndingNotificationScheduler
{
    public TimeSpan? Scheduled { get; private set; }
    /// <summary>
    /// The callback is dropped, so a scheduled refresh never fires during a test.
    /// </summary>
    public void Schedule(TimeSpan delay, Action callback) => Scheduled = delay;
    public void Cancel() => Scheduled = null;
    public void Dispose() => Cancel();
}
