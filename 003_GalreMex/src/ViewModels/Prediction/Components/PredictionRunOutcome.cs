namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 1レースの予測実行の結果。
/// </summary>
public enum PredictionRunOutcome
{
    /// <summary>予測結果が得られた。</summary>
    Success,
    /// <summary>予測できなかった。</summary>
    Failure,
    /// <summary>予測実行ゲートが使用中で実行できなかった（後で再試行する）。</summary>
    GateBusy,
}
