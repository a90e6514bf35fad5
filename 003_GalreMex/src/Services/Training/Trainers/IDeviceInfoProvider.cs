using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// 学習デバイス（CPU / CUDA）の情報と、UI でのデバイス選択状態
/// </summary>
public interface IDeviceInfoProvider
{
    /// <summary>
    /// UI で GPU 利用が選択されているか
    /// </summary>
    bool UseGpuSelected { get; set; }

    /// <summary>
    /// UI で学習時の mixed precision が選択されているか
    /// </summary>
    bool UseMixedPrecisionSelected { get; set; }

    /// <summary>
    /// CUDA デバイスが利用可能か（判定できない環境では false）
    /// </summary>
    bool IsCudaAvailable();

    /// <summary>
    /// 使用デバイスの表示名（例: GPU 名、"CPU"）
    /// </summary>
    string GetDeviceDisplayName();

    /// <summary>
    /// 推奨する mixed precision モード
    /// </summary>
    MixedPrecisionMode GetRecommendedMixedPrecisionMode();

    /// <summary>
    /// ユーザー選択を反映した実行時の mixed precision モード
    /// </summary>
    MixedPrecisionMode GetSelectedMixedPrecisionMode();
}
