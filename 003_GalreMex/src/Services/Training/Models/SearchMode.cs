namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータ探索モード
/// </summary>
public enum SearchMode
{
    /// <summary>
    /// グリッドサーチ（全組み合わせを総当たり）
    /// </summary>
    GridSearch
}
