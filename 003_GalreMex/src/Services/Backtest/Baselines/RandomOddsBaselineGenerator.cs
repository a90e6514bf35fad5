/*
 * Orders horses by drawing them one at a time without replacement, with each draw weighted by the
 * reciprocal of final win odds, so shorter-priced horses tend to rank higher. The generator is
 * seeded from a SHA-256 hash of the race id and Seed, so a given race, seed and odds always yield
 * the same order. Fields other than rank are copied from the dictionaries, with 0 for absent horse
 * numbers.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Baselines;

/// <summary>
/// ベースライン（オッズ比例ランダム）: 単勝オッズの逆数を重みとして重み付きランダムに順位付けする。
/// 乱数は raceId とシードから決定論的に生成するため、同じ入力には常に同じ結果を返す。
/// </summary>
public class RandomOddsBaselineGenerator : IBaselineGenerator
{
    /// <summary>既定シード。レースごとに raceId でハッシュして区別する。</summary>
    public const int DefaultSeed = 42;

    public string Id => "baseline-random-odds";

    public string DisplayName => "ベースライン（オッズ比例ランダム）";

    public string Description => "オッズの逆数を確率として選択するランダム戦略（決定論的）";

    public string RecommendedStrategyId => "top-pick-win";

    /// <summary>乱数シード。raceId と組み合わせてハッシュ化し、レース間の差を担保する。</summary>
    public int Seed { get; set; } = DefaultSeed;

    public List<BacktestPrediction> GeneratePredictions(
        string raceId,
        IReadOnlyList<SE> horses,
        O1 odds,
        Dictionary<int, decimal> winOdds,
        Dictionary<int, decimal> placeOddsMin,
        Dictionary<int, decimal> placeOddsMax,
        Dictionary<int, int> placePayouts)
    {
        // raceId と固定シードから決定論的に乱数生成（再現性確保）
        var random = new Random(ComputeStableHash(raceId, Seed));
        // Each entry carries its draw weight alongside the prediction; despite the tuple name, the
        // Odds field holds the reciprocal weight, not the odds.
        var candidates = new List<(BacktestPrediction Prediction, double Odds)>();

        foreach (var horse in horses)
        {
            var umaban = horse.Umaban;
            if (umaban <= 0) continue;

            // Odds of 4.0 give weight 0.25. Missing or non-positive odds give 0.001, so a 4.0
            // horse is 250 times as likely to be drawn first as a horse with no odds.
            var winOdd = winOdds.TryGetValue(umaban, out var wo) ? wo : 0;
            // オッズの逆数を確率とする（オッズがなければ少額スコア）
            double score = winOdd > 0 ? 1.0 / (double)winOdd : 0.001;

            var prediction = new BacktestPrediction
            {
                RaceId = raceId,
                Umaban = umaban,
                Score = score,
                Probability = score,
                ActualRank = horse.KakuteiJyuni,
                FinalOdds = winOdd,
                FinalPlaceOddsMin = placeOddsMin.TryGetValue(umaban, out var pom) ? pom : 0,
                FinalPlaceOddsMax = placeOddsMax.TryGetValue(umaban, out var poM) ? poM : 0,
                ActualPlacePayout = placePayouts.TryGetValue(umaban, out var pp) ? pp : 0
            };

            candidates.Add((prediction, score));
        }

        // 重み付きランダムで順位付け（オッズが低い馬ほど上位に選ばれやすい）
        var result = new List<BacktestPrediction>();
        int rank = 1;

        // Each pick is removed before the next draw, so later draws renormalize over the horses
        // that remain.
        while (candidates.Count > 0)
        {
            var index = WeightedRandomSelect(candidates, random);
            var selected = candidates[index];
            selected.Prediction.PredictedRank = rank;
            result.Add(selected.Prediction);
            candidates.RemoveAt(index);
            rank++;
        }

        return result;
    }

    private static int WeightedRandomSelect(
        List<(BacktestPrediction Prediction, double Odds)> candidates,
        Random random)
    {
        double totalWeight = 0;
        foreach (var c in candidates) totalWeight += c.Odds;

        // With weights 0.5, 0.25 and 0.25 and a threshold of 0.6, the running sums are 0.5 and
        // then 0.75, so index 1 is chosen.
        double threshold = random.NextDouble() * totalWeight;
        double cumulative = 0;

        for (int i = 0; i < candidates.Count; i++)
        {
            cumulative += candidates[i].Odds;
            if (threshold < cumulative)
                return i;
        }

        // This is reached only if rounding leaves the threshold at or above the final sum.
        return candidates.Count - 1;
    }

    private static int ComputeStableHash(string raceId, int seed)
    {
        var key = $"{raceId}:{seed}";
        // BCL SHA256 によるプロセス非依存の決定論ハッシュ（レース間の乱数差を担保。暗号用途ではない）
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        // The first four hash bytes become the seed, so an identical raceId and Seed give the same
        // seed in every process, unlike string.GetHashCode.
        return BitConverter.ToInt32(bytes, 0);
    }
}
