namespace GalreMex.ViewModels.Prediction;

/// <summary>
/// 買い目金額の計算モード（予測タブの資金・券種調整）。
/// </summary>
public enum PredictionCalculationMode
{
    /// <summary>EV計算</summary>
    AutoOptimized,
    /// <summary>手動指定</summary>
    Manual,
    /// <summary>EV計算（推奨）</summary>
    AutoOptimizedRecommendation,
}
