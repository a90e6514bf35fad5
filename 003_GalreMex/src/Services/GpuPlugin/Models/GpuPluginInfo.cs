using GalreMex.Infrastructure.GpuPlugin;

namespace GalreMex.Services.GpuPlugin.Models;

/// <summary>
/// GPUプラグインの状態情報。
/// </summary>
public sealed record GpuPluginInfo(
    GpuPluginStatus Status,
    string? InstalledVersion,
    string ExpectedVersion,
    string? InstallDirectory)
{
    /// <summary>
    /// 使用ランタイム種別（固定でCuda）。
    /// </summary>
    public RuntimeKind Runtime { get; init; } = RuntimeKind.Cuda;
}
