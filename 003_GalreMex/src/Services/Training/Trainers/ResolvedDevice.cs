namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 学習・推論で実際に使用するデバイス（<see cref="IDeviceSelectionService.Resolve"/> の解決結果）
/// </summary>
public enum ResolvedDevice
{
    /// <summary>
    /// CPU
    /// </summary>
    Cpu,

    /// <summary>
    /// GPU (CUDA)
    /// </summary>
    Gpu
}
