namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 学習進捗を追跡するマネージャーのインターフェース
/// </summary>
public interface ITrainingProgressTracker : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 進捗メッセージ
    /// </summary>
    string ProgressMessage { get; set; }

    /// <summary>
    /// 進捗パーセンテージ (0-100)
    /// </summary>
    double ProgressPercent { get; set; }

    /// <summary>
    /// チューニング進捗
    /// </summary>
    string TuningProgress { get; set; }

    /// <summary>
    /// 現在の最良スコア
    /// </summary>
    string CurrentBestScore { get; set; }

    /// <summary>
    /// 混合精度が有効かどうか
    /// </summary>
    bool IsMixedPrecisionActive { get; set; }

    /// <summary>
    /// Tensor Core が利用されているかどうか
    /// </summary>
    bool IsTensorCoreActive { get; set; }

    /// <summary>
    /// 精度モード表示テキスト
    /// 例: "FP16 (Tensor Core)", "FP32", "FP16"
    /// </summary>
    string PrecisionModeDisplay { get; set; }

    /// <summary>
    /// 勾配スケール表示テキスト
    /// </summary>
    string LossScaleDisplay { get; set; }

    /// <summary>
    /// 勾配スケールを表示するかどうか
    /// </summary>
    bool ShowLossScale { get; }

    /// <summary>
    /// 特徴量重要度計算中かどうか
    /// </summary>
    bool IsCalculatingFeatureImportance { get; set; }

    /// <summary>
    /// キャンセル処理中かどうか
    /// </summary>
    bool IsCancelling { get; set; }

    /// <summary>
    /// 進捗が更新されたときに発生するイベント
    /// </summary>
    event System.EventHandler<Services.Training.Models.TrainingProgress>? ProgressUpdated;

    /// <summary>
    /// 進捗を更新します
    /// </summary>
    /// <param name="progress">学習進捗</param>
    void UpdateProgress(Services.Training.Models.TrainingProgress progress);

    /// <summary>
    /// 進捗をリセットします
    /// </summary>
    void Reset();

    /// <summary>
    /// 混合精度情報のみを更新する
    /// </summary>
    void UpdateMixedPrecisionInfo(Services.Training.Models.MixedPrecisionMode mode, float? lossScale = null);

    /// <summary>
    /// 混合精度情報をリセットする
    /// </summary>
    void ResetMixedPrecisionInfo();

    /// <summary>
    /// キャンセル処理中にする。
    /// </summary>
    /// <param name="cancellingMessage">キャンセル処理中に表示するメッセージ</param>
    void MarkCancelling(string cancellingMessage = "キャンセル中...");
}
