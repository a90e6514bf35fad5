namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータチューニングで最適化する評価指標
/// </summary>
public enum TuningMetricType
{
    /// <summary>
    /// 自動（タスクに応じて選択: 二値分類→AUC、回帰→R²、多クラス分類→MacroAccuracy）
    /// </summary>
    Auto,

    /// <summary>
    /// ROC曲線下面積（二値分類）
    /// </summary>
    AUC,

    /// <summary>
    /// 正解率（二値分類、多クラス分類）
    /// </summary>
    Accuracy,

    /// <summary>
    /// F1スコア（二値分類）
    /// </summary>
    F1Score,

    /// <summary>
    /// 決定係数 R²（回帰）
    /// </summary>
    RSquared,

    /// <summary>
    /// 回収率（バックテスト結果に基づく）
    /// </summary>
    ReturnRate
}
