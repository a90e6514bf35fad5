namespace GalreMex.Services.Training.Models;

/// <summary>
/// 学習処理のフェーズ
/// </summary>
public enum TrainingPhase
{
    /// <summary>
    /// データ読み込み中
    /// </summary>
    LoadingData,

    /// <summary>
    /// 前処理（分割・変換）中
    /// </summary>
    Preprocessing,

    /// <summary>
    /// ハイパーパラメータチューニング中
    /// </summary>
    Tuning,

    /// <summary>
    /// モデル学習中（エポック単位の進捗など）
    /// </summary>
    Training,

    /// <summary>
    /// 最良パラメータでの最終モデル学習中
    /// </summary>
    TrainingFinalModel
}
