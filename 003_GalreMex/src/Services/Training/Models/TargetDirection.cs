namespace GalreMex.Services.Training.Models;

/// <summary>
/// 最適化対象スコアの向上方向
/// </summary>
public enum TargetDirection
{
    /// <summary>
    /// 値を大きくする方向が向上
    /// </summary>
    Maximize,

    /// <summary>
    /// 値を小さくする方向が向上
    /// </summary>
    Minimize
}
