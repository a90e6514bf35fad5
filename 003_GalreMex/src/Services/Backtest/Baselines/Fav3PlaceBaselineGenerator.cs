/*
 * Scores each horse by the reciprocal of the rank from odds.GetFukushoPopularity and copies final
 * odds and payouts from the dictionaries, using 0 for absent horse numbers. It then sorts by score
 * and numbers the predicted ranks from 1.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Baselines;

/// <summary>
/// ベースライン（1-3番人気複勝）: 複勝人気順位の逆数をスコアとして全馬を順位付けする。
/// Score = 1 / popularity (1位=1.0, 2位=0.5, 3位=0.33…)、人気が取れない馬は 0。
/// </summary>
public class Fav3PlaceBaselineGenerator : IBaselineGenerator
{
    public string Id => "baseline-fav3-place";

    public string DisplayName => "ベースライン（1-3番人気複勝）";

    public string Description => "複勝1-3番人気を毎レース購入するベースライン戦略";
    public string RecommendedStrategyId => "top3-place";

    public List<BacktestPrediction> GeneratePredictions(
        string raceId,
        IReadOnlyList<SE> horses,
        O1 odds,
        Dictionary<int, decimal> winOdds,
        Dictionary<int, decimal> placeOddsMin,
        Dictionary<int, decimal> placeOddsMax,
        Dictionary<int, int> placePayouts)
    {
        var predictions = new List<BacktestPrediction>();

        foreach (var horse in horses)
        {
            var umaban = horse.Umaban;
            // A horse with a non-positive number gets no prediction.
            if (umaban <= 0) continue;

            var fukushoPopularity = odds.GetFukushoPopularity(umaban);
            // popularity順位が小さいほどスコア高い（1位=最高）
            double score = 0;
            // Rank 4 gives 0.25. A missing or non-positive rank keeps 0, so that horse sorts below
            // every ranked one.
            if (fukushoPopularity.HasValue && fukushoPopularity.Value > 0)
            {
                score = 1.0 / fukushoPopularity.Value;
            }

            // Probability reuses the raw score, so within a race these values do not sum to 1;
            // ranks 1 to 3 alone sum to about 1.83.
            predictions.Add(new BacktestPrediction
            {
                RaceId = raceId,
                Umaban = umaban,
                Score = score,
                Probability = score,
                ActualRank = horse.KakuteiJyuni,
                FinalOdds = winOdds.TryGetValue(umaban, out var wo) ? wo : 0,
                FinalPlaceOddsMin = placeOddsMin.TryGetValue(umaban, out var pom) ? pom : 0,
                FinalPlaceOddsMax = placeOddsMax.TryGetValue(umaban, out var poM) ? poM : 0,
                ActualPlacePayout = placePayouts.TryGetValue(umaban, out var pp) ? pp : 0
            });
        }

        // 予測順位を付与（スコア降順）
        predictions = predictions.OrderByDescending(p => p.Score).ToList();
        // OrderByDescending is stable, so tied scores, such as several unranked horses at 0, keep
        // their input order.
        for (int i = 0; i < predictions.Count; i++)
        {
            predictions[i].PredictedRank = i + 1;
        }

        return predictions;
    }
}
