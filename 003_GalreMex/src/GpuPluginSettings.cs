/*
 * Describes plugin packages for two runtimes: the top-level properties configure CUDA, and the
 * optional Cpu object configures CPU. GetRuntime turns either one into a GpuRuntimeDescriptor.
 * Each null or blank field is replaced by the value from a newly built settings object, so a
 * partly edited file still gives a complete descriptor.
 */
using Nordatra.Ipat;
using GalreMex.Services.GpuPlugin.Models;
using GalreMex.Infrastructure.GpuPlugin;

namespace GalreMex;

/// <summary>
/// GPUプラグイン設定。
/// 本体のプロパティはCUDAランタイム、<see cref="Cpu"/> はCPUランタイムの設定を表す。
/// </summary>
public class GpuPluginSettings
{
    /// <summary>CUDAプラグイン名。</summary>
    public string PluginName { get; set; } = "libtorch-cuda-12.8";

    /// <summary>CUDAプラグインの期待バージョン。</summary>
    public string ExpectedVersion { get; set; } = "2.10.0-r2";

    public string RequiredDll { get; set; } = "torch_cuda.dll";

    public string DirectoryName { get; set; } = "cuda";

    /// <summary>
    /// When this is null, every CPU value comes from the GpuRuntimeSettings defaults.
    /// </summary>
    public GpuRuntimeSettings? Cpu { get; set; }

    public int MinimumDriverCudaVersion { get; set; } = GalreMex.Services.GpuPlugin.CudaDriverRequirement.DefaultMinimumCudaVersion;

    public GpuRuntimeDescriptor GetRuntime(RuntimeKind kind)
    {
        if (kind == RuntimeKind.Cpu)
        {
            // For example, a Cpu object with PluginName empty and DirectoryName "cpu2" gives the
            // default plugin name with directory cpu2.
            var cpu = Cpu ?? new();
            var defaults = new GpuRuntimeSettings();
            return new GpuRuntimeDescriptor(
                RuntimeKind.Cpu,
                FirstNonBlank(cpu.PluginName, defaults.PluginName),
                FirstNonBlank(cpu.ExpectedVersion, defaults.ExpectedVersion),
                FirstNonBlank(cpu.RequiredDll, defaults.RequiredDll),
                FirstNonBlank(cpu.DirectoryName, defaults.DirectoryName));
        }

        if (kind == RuntimeKind.Cuda)
        {
            // The defaults come from a new instance rather than this one, so they are the
            // initializer values even when this object's properties have been changed.
            var defaults = new GpuPluginSettings();
            return new GpuRuntimeDescriptor(
                RuntimeKind.Cuda,
                FirstNonBlank(PluginName, defaults.PluginName),
                FirstNonBlank(ExpectedVersion, defaults.ExpectedVersion),
                FirstNonBlank(RequiredDll, defaults.RequiredDll),
                FirstNonBlank(DirectoryName, defaults.DirectoryName));
        }

        // Any RuntimeKind other than Cpu and Cuda is rejected.
        throw new ArgumentOutOfRangeException(nameof(kind), kind, "未対応の RuntimeKind です。");
    }

    internal static string FirstNonBlank(string value, string fallback)
    {
        // Null, empty and whitespace-only values all select the fallback.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}

/// <summary>ランタイム1つ分のプラグイン設定。既定値はCPUランタイム。</summary>
public class GpuRuntimeSettings
{
    public string PluginName { get; set; } = "libtorch-cpu";
    public string ExpectedVersion { get; set; } = "2.10.0-r2";
    public string RequiredDll { get; set; } = "torch_cpu.dll";
    public string DirectoryName { get; set; } = "cpu";
}
