/*
 * Holds the device mode and whether mixed precision is used on the GPU, which is on by default.
 */
using Nordatra.Ipat;
using GalreMex.Infrastructure.GpuPlugin;

namespace GalreMex;

public class DeviceSettings
{
    /// <summary>デバイスモード。</summary>
    public DeviceMode Mode { get; set; }

    /// <summary>GPU使用時のMixed精度を有効にするか。</summary>
    public bool UseMixedPrecision { get; set; } = true;
}
