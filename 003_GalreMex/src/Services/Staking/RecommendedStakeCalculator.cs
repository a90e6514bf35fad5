/*
 * Computes one race's recommended stakes per horse. Each horse that passes the threshold filters
 * is sized with KellyStakeCalculator.CalculateStake, and only positive amounts are kept. The
 * survivors are then passed through ApplyBankrollCap keyed by horse number, and the capped amounts
 * are mapped back to their horses. A locked race or a null list gives an empty dictionary.
 */
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.Staking;

/// <summary>
/// 推奨額のレース集計（純粋計算）。
///
/// - 推奨対象: IsScratched=false かつ Odds が取得済み（null の出走馬は推奨額なし）。
/// - 足切り判定: オッズ範囲（<see cref="StakingThresholds.OddsMin"/> 以上 <see cref="StakingThresholds.OddsMax"/> 以下）、
///   的中確率下限（<see cref="StakingThresholds.MinProbabilityPercent"/> 以上、確率を%で比較）、
///   期待値下限（<see cref="StakingThresholds.MinExpectedValue"/> 以上、probability × odds）。境界はいずれも含む。
/// - 推奨額: <see cref="KellyStakeCalculator.CalculateStake"/>（100円単位切り下げ）。0 の出走馬は除外する。
/// - レース合計がバンクロールを超える場合は <see cref="KellyStakeCalculator.ApplyBankrollCap"/> で比例縮小する。
/// </summary>
public static class RecommendedStakeCalculator
{
    /// <summary>
    /// レースの推奨額を計算する。
    /// </summary>
    /// <param name="horses">出走馬（順不同）。</param>
    /// <param name="isLocked">ロック後かどうか（ロック後は推奨額を出さない）。</param>
    /// <param name="bankroll">バンクロール（円）。</param>
    /// <param name="fractionPercent">投票割合（%）。</param>
    /// <param name="thresholds">足切りの境界値。</param>
    /// <returns>出走馬をキーにした推奨額（推奨額なしの出走馬は含まない）。</returns>
    public static Dictionary<HorsePrediction, decimal> Calculate(
        IReadOnlyList<HorsePrediction>? horses,
        bool isLocked,
        decimal bankroll,
        int fractionPercent,
        StakingThresholds thresholds)
    {
        var result = new Dictionary<HorsePrediction, decimal>();
        if (isLocked || horses == null)
        {
            return result;
        }

        // Dividing by the decimal literal 100m keeps the fraction exact. Example: 50 becomes 0.5,
        // not the 0 that integer division would give.
        var fraction = fractionPercent / 100m;

        var candidates = new List<(HorsePrediction Horse, decimal Amount)>();
        foreach (var horse in horses)
        {
            if (horse.IsScratched)
            {
                continue;
            }

            if (!horse.Odds.HasValue)
            {
                continue;
            }

            // The probability is converted to decimal so all threshold and Kelly math below runs
            // in decimal.
            var probability = (decimal)horse.NormalizedProbability;
            if (horse.Odds.Value < thresholds.OddsMin ||
                horse.Odds.Value > thresholds.OddsMax ||
                probability * 100m < thresholds.MinProbabilityPercent)
            {
                continue;
            }

            // Expected value is probability times odds. Example: p = 0.25 with odds 3.8 gives
            // 0.95, which is below the default 1.0, so the horse is skipped.
            if (probability * horse.Odds.Value < thresholds.MinExpectedValue)
            {
                continue;
            }

            var amount = KellyStakeCalculator.CalculateStake(bankroll, probability, horse.Odds.Value, fraction);
            // Passing every filter does not guarantee a stake, because an amount that floors below
            // 100 yen comes back as 0 and the horse is left out.
            if (amount > 0m)
            {
                candidates.Add((horse, amount));
            }
        }

        if (candidates.Count == 0)
        {
            return result;
        }

        // 上限適用後の金額を馬番から出走馬へ戻す。
        var byKey = candidates.ToDictionary(c => c.Horse.Umaban.ToString(), c => c.Horse);
        foreach (var (key, amount) in KellyStakeCalculator.ApplyBankrollCap(
                     candidates.Select(c => (Key: c.Horse.Umaban.ToString(), c.Amount)).ToList(),
                     bankroll))
        {
            // Horses dropped by the cap are absent from its output and so get no entry in the
            // result.
            if (byKey.TryGetValue(key, out var horse))
            {
                result[horse] = amount;
            }
        }

        return result;
    }
}
