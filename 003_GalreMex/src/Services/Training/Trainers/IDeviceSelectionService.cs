namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 設定（Auto / CPU 強制 / GPU 強制）と CUDA の利用可否から、実際に使うデバイスを決める
/// </summary>
public interface IDeviceSelectionService
{
    /// <summary>
    /// 使用デバイスを解決する
    /// </summary>
    /// <param name="isTorchSharpTrainer">
    /// TorchSharp 系トレーナーか。false（ML.NET 系）の場合は常に CPU。
    /// </param>
    DeviceSelectionResult Resolve(bool isTorchSharpTrainer = true);
}
