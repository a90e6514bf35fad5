using GalreMex.Services.Training.Trainers;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// GPU/デバイス設定を管理するマネージャーのインターフェース
/// </summary>
public interface IGpuDeviceSettingsManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// CUDAが利用可能かどうか
    /// </summary>
    bool IsCudaAvailable { get; }

    /// <summary>
    /// GPUを使用するかどうか
    /// </summary>
    bool UseGpu { get; set; }

    /// <summary>
    /// 混合精度学習を使用するかどうか
    /// </summary>
    bool UseMixedPrecision { get; set; }

    /// <summary>
    /// 混合精度学習が利用可能かどうか
    /// </summary>
    bool IsMixedPrecisionAvailable { get; }

    /// <summary>
    /// TorchSharpTrainerが選択されているかどうか
    /// </summary>
    bool IsTorchSharpTrainerSelected { get; }

    /// <summary>
    /// TorchSharp固有設定が有効かどうか
    /// </summary>
    bool IsTorchSharpSettingsEnabled { get; }

    /// <summary>
    /// GPU/TorchSharpの利用可否を示す表示メッセージ
    /// </summary>
    string GpuAvailabilityMessage { get; }

    /// <summary>
    /// 現在のデバイス設定を表示する文字列
    /// </summary>
    string TrainingDeviceDisplay { get; }

    /// <summary>
    /// 混合精度設定の説明テキスト
    /// </summary>
    string MixedPrecisionDescription { get; }

    /// <summary>
    /// 学習の並列度
    /// </summary>
    int Parallelism { get; set; }

    /// <summary>
    /// 学習器ごとのCPUスレッド数制限を使用するかどうか
    /// </summary>
    bool UseTrainerThreadLimit { get; set; }

    /// <summary>
    /// 学習器ごとのCPUスレッド数上限
    /// </summary>
    int TrainerThreadCount { get; set; }

    /// <summary>
    /// CPU論理コア数
    /// </summary>
    int CpuCoreCount { get; }

    /// <summary>
    /// 並列度設定が有効かどうか
    /// </summary>
    bool IsParallelismEnabled { get; }

    /// <summary>
    /// 推奨される並列度
    /// </summary>
    int RecommendedParallelism { get; }

    /// <summary>
    /// ユーザーが手動で並列度を設定したかどうか
    /// ランタイム環境更新時に並列度を上書きするかを判定するために使用する
    /// </summary>
    bool IsParallelismManuallySet { get; }

    /// <summary>
    /// <see cref="Parallelism"/> の値が変化したときに発生する
    /// </summary>
    event System.EventHandler? ParallelismChanged;

    /// <summary>
    /// 対象学習器に基づいてUIを更新します
    /// </summary>
    /// <param name="trainerDefinition">学習器定義</param>
    void UpdateForTrainer(ITrainerDefinition trainerDefinition);

    /// <summary>
    /// 実行環境の検出結果を更新します
    /// </summary>
    void RefreshRuntimeAvailability();

    /// <summary>
    /// 並列度の手動設定フラグを解除します
    /// </summary>
    void ResetManualParallelismFlag();

    /// <summary>
    /// プログラムから推奨値を適用する際に手動フラグを立てずに設定します
    /// </summary>
    /// <param name="value">設定する並列度</param>
    void SetParallelismProgrammatically(int value);

    /// <summary>
    /// TorchSharp の device/threads ランタイム状態を現在の UI 設定に同期します。
    /// 学習直前に呼ぶ。
    /// </summary>
    void SyncTorchDeviceSettings(string logContext = "");
}
