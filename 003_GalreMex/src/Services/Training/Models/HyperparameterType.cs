namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータの値の種別
/// </summary>
public enum HyperparameterType
{
    /// <summary>
    /// 整数値（例: 木の数、葉の数、エポック数）
    /// </summary>
    Integer,

    /// <summary>
    /// 実数値（例: 学習率、正則化係数）
    /// </summary>
    Float
}
