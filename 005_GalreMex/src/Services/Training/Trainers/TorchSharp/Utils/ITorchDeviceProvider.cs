using TorchSharp;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// TorchSharpデバイス提供インターフェース
/// </summary>
public interface ITorchDeviceProvider : IDeviceInfoProvider
{
    /// <summary>
    /// 利用可能なデバイスを取得
    /// </summary>
    torch.Device GetAvailableDevice();

    /// <summary>
    /// 選択されたデバイスを取得
    /// </summary>
    torch.Device GetSelectedDevice();
}
