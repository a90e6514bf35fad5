namespace GalreMex.Services.Training.Models;

/// <summary>
/// Early Stopping（早期打ち切り）の設定。
/// チューニングでは「試行間でベストスコアが改善しない回数」、
/// TorchSharp のモデル内学習では「検証Lossが改善しないエポック数」の判定に使う。
/// </summary>
public class EarlyStoppingConfig
{
    /// <summary>
    /// Early Stopping を有効にするか
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 猶予（改善がなくても続ける回数）。この回数連続で改善がなければ停止する。
    /// </summary>
    public int Patience { get; set; } = 5;

    /// <summary>
    /// 改善とみなす最小の変化幅
    /// </summary>
    public double MinDelta { get; set; } = 0.001;

    /// <summary>
    /// 現在のスコアがベストスコアから MinDelta を超えて改善したかを判定する。
    /// </summary>
    /// <param name="bestScore">これまでのベストスコア</param>
    /// <param name="currentScore">今回のスコア</param>
    /// <param name="isHigherBetter">
    /// 高いほど良い指標か。既定は false（Loss のように低いほど良い）。
    /// </param>
    /// <returns>改善した場合は true。NaN は改善とみなさない。</returns>
    public bool HasImproved(double bestScore, double currentScore, bool isHigherBetter = false)
    {
        // A NaN comparison is always false, so a NaN score never counts as an improvement.
        return isHigherBetter
            ? currentScore > bestScore + MinDelta
            : currentScore < bestScore - MinDelta;
    }
}
