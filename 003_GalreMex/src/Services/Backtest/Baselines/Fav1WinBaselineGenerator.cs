/*
 * Builds a popularity-only baseline for one race, with no model involved. Each horse with a
 * positive number gets the reciprocal of its win-popularity rank from the O1 data as both score
 * and probability. Its final odds and place payout are looked up by horse number and default to 0.
 * The horses are then ranked by descending score.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Baselines
{
    /// <summary>
    /// 1番人気・単勝ベースラインの予測生成器
    /// 推奨戦略IDは top-pick-win
    /// </summary>
    public class Fav1WinBaselineGenerator : IBaselineGenerator
    {
        /// <summary>
        /// ベースライン識別子
        /// </summary>
        public string Id => "baseline-fav1-win";

        /// <summary>
        /// 表示名
        /// </summary>
        public string DisplayName => "ベースライン（1番人気単勝）";

        /// <summary>
        /// 説明
        /// </summary>
        public string Description => "単勝1番人気を毎レース購入するベースライン戦略";

        /// <summary>
        /// 推奨戦略ID
        /// </summary>
        public string RecommendedStrategyId => "top-pick-win";

        /// <summary>
        /// 予測を生成する
        /// </summary>
        /// <param name="raceId">レースID</param>
        /// <param name="horses">出走馬</param>
        /// <param name="odds">O1オッズ情報</param>
        /// <param name="winOdds">単勝オッズ（馬番 → オッズ）</param>
        /// <param name="placeOddsMin">複勝オッズ最小値（馬番 → オッズ）</param>
        /// <param name="placeOddsMax">複勝オッズ最大値（馬番 → オッズ）</param>
        /// <param name="placePayouts">複勝払戻金（馬番 → 払戻金）</param>
        public List<BacktestPrediction> GeneratePredictions(
            string raceId,
            IReadOnlyList<SE> horses,
            O1 odds,
            Dictionary<int, decimal> winOdds,
            Dictionary<int, decimal> placeOddsMin,
            Dictionary<int, decimal> placeOddsMax,
            Dictionary<int, int> placePayouts)
        {
            // One prediction per horse with a positive number, in the order the horses arrive,
            // before ranking.
            var predictions = new List<BacktestPrediction>();

            foreach (var horse in horses)
            {
                var umaban = horse.Umaban;
                // Horse numbers of 0 or below are skipped and produce no prediction.
                if (umaban <= 0) continue;

                // 人気順から score を算出（人気=1 → score=1.0）
                var popularity = odds.GetTanshoPopularity(umaban);
                // A horse with no popularity, or a popularity of 0 or below, keeps score 0 and
                // sorts to the bottom.
                double score = 0.0;
                if (popularity.HasValue && popularity.Value > 0)
                {
                    // For example, popularity 1 gives 1.0, 2 gives 0.5 and 4 gives 0.25, so the
                    // favourite always has the highest score.
                    score = 1.0 / popularity.Value;
                }

                // Score is copied into Probability unchanged, so the probabilities in one race are
                // not scaled to sum to 1.
                var prediction = new BacktestPrediction
                {
                    RaceId = raceId,
                    Umaban = umaban,
                    Score = score,
                    Probability = score,
                    ActualRank = horse.KakuteiJyuni,
                    FinalOdds = winOdds.TryGetValue(umaban, out var w) ? w : 0,
                    FinalPlaceOddsMin = placeOddsMin.TryGetValue(umaban, out var pmin) ? pmin : 0,
                    FinalPlaceOddsMax = placeOddsMax.TryGetValue(umaban, out var pmax) ? pmax : 0,
                    ActualPlacePayout = placePayouts.TryGetValue(umaban, out var payout) ? payout : 0
                };

                predictions.Add(prediction);
            }

            // スコアで降順ソートして予測順位を割り当てる
            predictions = predictions.OrderByDescending(p => p.Score).ToList();
            for (int i = 0; i < predictions.Count; i++)
            {
                // Ranks start at 1. LINQ ordering is stable, so horses with equal scores keep
                // their input order and get consecutive ranks.
                predictions[i].PredictedRank = i + 1;
            }

            return predictions;
        }
    }
}
