/*
 * Tests that the GPU plug-in download does not start without a checked sign-in, using the
 * program's own manager, downloader and URL provider. The first test builds the program's service
 * container, replaces the install paths with a temp root, and runs the management view model's
 * download command as a guest. The second test wires the download chain by hand against the local
 * StandIn server and passes a licence that only hands out an unchecked token, so the server
 * refuses the request. Both tests check that nothing was written under the temp root.
 */
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin;
using GalreMex.Services.License;
using GalreMex.Services.License.Models;
using GalreMex.Tests.Shell;
using GalreMex.ViewModels.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace GalreMex.Tests.License;

/// <summary>The GPU plug-in download job through the program's manager, downloader and URL provider against the stand-in.</summary>
public class GpuPluginJobTests : IDisposable
{
    private readonly StandIn _standIn = new();
    private readonly string _root = Directory.CreateTempSubdirectory("gpuplugin").FullName;

    public void Dispose()
    {
        _standIn.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_guest_pressing_download_is_told_to_sign_in()
    {
        using var folder = new ProgramFolder();
        // A registration added after Build wins when services are resolved, so TempPaths replaces
        // the program's default plug-in paths.
        var collection = AppServices.Build(folder.Root);
        collection.AddSingleton<IGpuPluginPathProvider>(new TempPaths(_root));
        using var services = collection.BuildServiceProvider();
        var management = services.GetRequiredService<GpuPluginManagementViewModel>();
        await management.InitializeAsync();

        // The command is enabled for a guest, and the refusal only appears when it runs.
        Assert.True(management.DownloadCommand.CanExecute(null));
        await management.DownloadCommand.ExecuteAsync(null);

        Assert.Equal("学習ランタイムの取得にはログインが必要です。", management.ErrorMessage);
        Assert.Empty(Directory.GetFiles(_root, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task DownloadWithAnUncheckedTokenIsRefusedBeforeAnyFileIsWritten()
    {
        // The plug-in server refuses a token that nothing has checked.
        await Assert.ThrowsAsync<HttpRequestException>(() => CreateManager(new TokenOnly()).InstallOrUpdateAsync(RuntimeKind.Cpu, null, CancellationToken.None));

        Assert.Empty(Directory.GetFiles(_root, "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// One HttpClient is shared across the chain. Both the URL provider and the audit logger ask
    /// the licence for its token, and the settings send every request to the StandIn URL.
    /// </summary>
    private GpuPluginManager CreateManager(ILicenseService license)
    {
        var settings = new AppSettings();
        settings.License.SupabaseUrl = _standIn.Url;
        settings.License.SupabasePublishableKey = "stand-in-key";
        var options = Options.Create(settings);
        var http = new HttpClient();
        var paths = new TempPaths(_root);
        var downloader = new SignedUrlGpuPluginDownloader(http, new SupabasePluginDownloadUrlProvider(http, license, options), options);
        return new GpuPluginManager(downloader, new GpuPluginInstaller(paths), paths, options, new SupabaseGpuPluginAuditLogger(http, license, options));
    }

    /// <summary>
    /// Install and download folders both sit under root, so checking root covers every file the
    /// manager could write.
    /// </summary>
    private sealed class TempPaths(string root) : IGpuPluginPathProvider
    {
        public string GetInstallDir(RuntimeKind kind) => Path.Combine(root, "runtimes", kind.ToString());
        public string GetDownloadDir() => Path.Combine(root, "downloads");
        public string CudaInstallDir => GetInstallDir(RuntimeKind.Cuda);
    }

    /// <summary>A session whose token nothing has checked; it grants nothing by itself.</summary>
    private sealed class TokenOnly : ILicenseService
    {
        /// <summary>
        /// The empty accessors drop every subscriber, so this licence never raises a change.
        /// </summary>
        public event EventHandler<EntitlementResponse>? EntitlementChanged { add { } remove { } }
        public bool IsLoggedIn => false;
        public EntitlementResponse? CurrentEntitlement => null;
        public string? CurrentEmail => null;
        public string? GetAccessToken() => "unchecked";
        public string? GetDeviceRegistrationCodeVerifier() => null;
        public Task<bool> TryRestoreSessionAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task LoginAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task LogoutAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<LicenseRefreshOutcome> RefreshEntitlementsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task NotifyTrialDeviceBlockedAsync(string expectedAccountEmail, CancellationToken ct = default) => throw new NotSupportedException();
        public Task NotifyLocalDeviceRegistrationAsync(bool isRegistered, string expectedAccountEmail, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
