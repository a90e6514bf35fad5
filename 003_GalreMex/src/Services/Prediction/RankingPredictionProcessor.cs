/*
 * Turns per-馬番 model scores into probabilities and rankings. SoftmaxTransform produces the
 * probabilities, ToPercentage rescales them, and RankByProbability and GetPredictedRanks order
 * them. All methods are static and keep no state.
 */
namespace GalreMex.Services.Prediction;

/// <summary>
/// ランキング予測結果の後処理を行うユーティリティクラス
/// </summary>
public static class RankingPredictionProcessor
{
    /// <summary>
    /// ソフトマックス変換を適用して確率分布を生成する
    /// </summary>
    /// <param name="scores">馬番とスコアのペアのコレクション</param>
    /// <param name="temperature">温度パラメータ（デフォルト: 1）</param>
    /// <returns>馬番と確率のDictionary</returns>
    /// <remarks>
    /// ソフトマックス変換: P_i = exp(z_i / T) / Σexp(z_j / T)
    /// 温度Tが小さいほど、予測が尖り、1位の確率が高くなる。
    /// </remarks>
    public static Dictionary<int, double> SoftmaxTransform(
        IEnumerable<(int 馬番, double スコア)> scores,
        double temperature = 1.0)
    {
        var scoreList = scores.ToList();
        if (scoreList.Count == 0)
        {
            return new Dictionary<int, double>();
        }

        // A zero or negative temperature is replaced by 1.0 instead of causing an exception.
        if (temperature <= 0)
        {
            temperature = 1.0;
        }

        // 数値安定性のため、最大値を引いてから指数化（オーバーフロー防止）
        var maxScore = scoreList.Max(x => x.スコア);
        // Example at temperature 1: scores 2.0 and 1.0 give exp values 1 and about 0.368, so the
        // probabilities are about 0.731 and 0.269. At temperature 0.5 they become about 0.881 and
        // 0.119.
        var expScores = scoreList.Select(x => (
            馬番: x.馬番,
            // 数値安定性のため最大値を引いてから指数化
            expScore: Math.Exp((x.スコア - maxScore) / temperature)
        )).ToList();

        var sumExp = expScores.Sum(x => x.expScore);

        // 数値安定性のため、最大値は常に exp(0)=1 になるので sumExp は最低1
        // 念のためゼロ除算チェックを行う
        if (sumExp == 0)
        {
            // 数値的に問題がある場合は均等分配
            var equalProbability = 1.0 / scoreList.Count;
            return scoreList.ToDictionary(x => x.馬番, _ => equalProbability);
        }

        // ToDictionary throws ArgumentException if the same 馬番 appears twice.
        return expScores.ToDictionary(
            x => x.馬番,
            x => x.expScore / sumExp);
    }

    /// <summary>
    /// 確率を0-100%に変換する
    /// </summary>
    /// <param name="probabilities">馬番と確率のDictionary（0-1）</param>
    /// <returns>馬番とパーセンテージのDictionary（0-100）</returns>
    public static Dictionary<int, double> ToPercentage(Dictionary<int, double> probabilities)
    {
        // Example: 0.731 becomes 73.1. The input dictionary is not modified.
        return probabilities.ToDictionary(
            x => x.Key,
            x => x.Value * 100.0);
    }

    /// <summary>
    /// 確率でソートして順位を算出する
    /// </summary>
    /// <param name="probabilities">馬番と確率のDictionary</param>
    /// <returns>確率降順でソートした馬番リスト（1着から最下位）</returns>
    public static List<int> RankByProbability(Dictionary<int, double> probabilities)
    {
        // OrderByDescending is stable, so tied probabilities keep the dictionary's enumeration
        // order.
        return probabilities
            .OrderByDescending(x => x.Value)
            .Select(x => x.Key)
            .ToList();
    }

    /// <summary>
    /// 各馬の予測順位を算出する
    /// </summary>
    /// <param name="probabilities">馬番と確率のDictionary</param>
    /// <returns>馬番と順位（1始まり）のDictionary</returns>
    public static Dictionary<int, int> GetPredictedRanks(Dictionary<int, double> probabilities)
    {
        var ranked = RankByProbability(probabilities);
        var result = new Dictionary<int, int>();

        // Tied probabilities still get distinct consecutive ranks. For example, probabilities {3:
        // 0.5, 7: 0.3, 1: 0.2} give ranks {3: 1, 7: 2, 1: 3}.
        for (int i = 0; i < ranked.Count; i++)
        {
            result[ranked[i]] = i + 1;
        }

        return result;
    }
}
