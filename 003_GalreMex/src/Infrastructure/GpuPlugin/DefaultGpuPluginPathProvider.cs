namespace GalreMex.Infrastructure.GpuPlugin;

/// <summary>
/// <see cref="GpuPluginPaths"/> を唯一の絶対パス解決元とする既定の <see cref="IGpuPluginPathProvider"/> 実装。
/// 規定のパスを返すだけで、書き込みは一切行わない。
/// </summary>
public sealed class DefaultGpuPluginPathProvider : IGpuPluginPathProvider
{
    /// <summary>CUDA インストール先（<see cref="GpuPluginPaths.CudaInstallDir"/>）。</summary>
    public string? CudaInstallDir => GpuPluginPaths.CudaInstallDir;

    /// <summary>指定ランタイム種別のインストール先（<see cref="GpuPluginPaths.GetInstallDir"/>）。</summary>
    public string GetInstallDir(RuntimeKind kind) => GpuPluginPaths.GetInstallDir(kind);

    /// <summary>一時 DL 親ディレクトリ（<see cref="GpuPluginPaths.DownloadsRoot"/>）。</summary>
    public string GetDownloadDir() => GpuPluginPaths.DownloadsRoot;
}
