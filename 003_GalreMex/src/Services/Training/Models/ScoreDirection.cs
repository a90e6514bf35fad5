namespace GalreMex.Services.Training.Models;

/// <summary>
/// モデル出力スコアの向き（どちらが「良い」予測か）
/// </summary>
public enum ScoreDirection
{
    /// <summary>
    /// 高いほど良い（例: 勝率、3着内確率）
    /// </summary>
    HigherIsBetter,

    /// <summary>
    /// 低いほど良い（例: 着順、タイム）
    /// </summary>
    LowerIsBetter
}
