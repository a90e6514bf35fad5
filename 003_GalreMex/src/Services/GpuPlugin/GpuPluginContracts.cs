using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin.Models;

namespace GalreMex.Services.GpuPlugin;

/// <summary>学習ランタイム（GPU プラグイン）の状態確認・取得・削除。</summary>
public interface IGpuPluginManager
{
    Task<GpuPluginInfo> GetCurrentInfoAsync(CancellationToken ct = default);
    Task<GpuPluginInfo> GetCurrentInfoAsync(RuntimeKind runtime, CancellationToken ct = default);
    Task InstallOrUpdateAsync(IProgress<GpuDownloadProgress>? progress, CancellationToken ct);
    Task InstallOrUpdateAsync(RuntimeKind runtime, IProgress<GpuDownloadProgress>? progress, CancellationToken ct);
    void RemoveInterruptedDownloadsExcept(RuntimeKind keep);
    Task<UninstallOutcome> UninstallAsync(CancellationToken ct = default);
    Task<UninstallOutcome> UninstallAsync(RuntimeKind runtime, CancellationToken ct = default);
    bool SchedulePendingUninstall(RuntimeKind runtime);
}

/// <summary>署名付き URL からランタイムの zip を取得する。</summary>
public interface IGpuPluginDownloader
{
    Task<DownloadResult> DownloadAsync(string localZipPath, IProgress<GpuDownloadProgress>? progress, CancellationToken ct);
    Task<DownloadResult> DownloadAsync(GpuRuntimeDescriptor runtime, string localZipPath, IProgress<GpuDownloadProgress>? progress, CancellationToken ct);
}

/// <summary>ダウンロードの結果。SHA256 の照合は呼び出し側が <see cref="Sha256Matches"/> で行う。</summary>
public sealed record DownloadResult(string LocalPath, long TotalBytes, string Sha256Hex, string ExpectedSha256Hex)
{
    public bool Sha256Matches => string.Equals(Sha256Hex, ExpectedSha256Hex, StringComparison.OrdinalIgnoreCase);
}

/// <summary>ダウンロード用の署名付き URL をサーバーから得る。</summary>
public interface IGpuPluginDownloadUrlProvider
{
    Task<PluginDownloadUrls> GetAsync(GpuRuntimeDescriptor runtime, CancellationToken ct);
}

/// <summary>zip の展開・配置と削除。</summary>
public interface IGpuPluginInstaller
{
    Task InstallAsync(string localZipPath, string version, CancellationToken ct);
    Task InstallAsync(RuntimeKind runtime, string localZipPath, string version, CancellationToken ct);
    Task<UninstallOutcome> UninstallAsync(CancellationToken ct);
    Task<UninstallOutcome> UninstallAsync(RuntimeKind runtime, CancellationToken ct);
    bool SchedulePendingUninstall(RuntimeKind runtime);
}

/// <summary>ダウンロードの監査ログ（ベストエフォート）。</summary>
public interface IGpuPluginAuditLogger
{
    Task LogStartedAsync(string pluginName, string pluginVersion, CancellationToken ct);
    Task LogCompletedAsync(string pluginName, string pluginVersion, long bytesTotal, long durationMs, CancellationToken ct);
    Task LogFailedAsync(string pluginName, string pluginVersion, string errorMessage, CancellationToken ct);
}

/// <summary>GPU 動作確認。</summary>
public interface IGpuDiagnosticsService
{
    Task<GpuDiagnosticsResult> RunDiagnosticsAsync(CancellationToken ct = default);
    Task<GpuDiagnosticsResult> RunDiagnosticsAsync(RuntimeKind runtime, CancellationToken ct = default);
}

/// <summary>NVIDIA ドライバが対応する CUDA 版（例: 12080 = 12.8）。取れなければ null。</summary>
public interface ICudaDriverProbe
{
    int? TryGetDriverCudaVersion();
}

/// <summary>GPU の Compute Capability の最大メジャー値。取れなければ null。</summary>
public interface ICudaComputeCapabilityProbe
{
    int? TryGetMaxComputeCapabilityMajor();
}
