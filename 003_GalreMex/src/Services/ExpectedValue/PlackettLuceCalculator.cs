/*
 * Computes the probability of finishing orders from per-horse probabilities using the
 * Plackett-Luce model. Each next finisher is taken with probability proportional to its value
 * among the horses not yet placed. CalculateSequentialProbability is the core, and every bet-type
 * method builds ordered sequences and sums their results: two orders for quinella, six for trio, a
 * trio over each third horse for wide, every sequence ending at the horse for place, and quinella
 * over horse pairs between brackets. Because each step divides by the remaining sum, the inputs
 * need not add up to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// Plackett-Luce理論に基づく組合せ馬券確率計算
/// </summary>
public static class PlackettLuceCalculator
{
    /// <summary>
    /// 順序指定の組合せの確率を計算（Plackett-Luce理論）
    /// 1着確率 × (2着確率 / 残り確率) × (3着確率 / 残り残り確率) ...
    /// </summary>
    /// <param name="probabilities">各馬番の当選確率</param>
    /// <param name="sequence">着順（馬番配列、例: [3,7,14]で3→7→14の着順）</param>
    /// <returns>この着順パターンの確率（0～1）</returns>
    public static double CalculateSequentialProbability(
        IDictionary<int, double> probabilities,
        int[] sequence)
    {
        // A null or empty sequence is treated as certain and returns 1.0.
        if (sequence == null || sequence.Length == 0)
            return 1.0;

        double prob = 1.0;

        for (int position = 0; position < sequence.Length; position++)
        {
            int currentHorse = sequence[position];

            // A horse missing from the dictionary throws instead of counting as zero.
            if (!probabilities.TryGetValue(currentHorse, out var currentProb))
                throw new KeyNotFoundException($"Horse number {currentHorse} not found in probabilities");

            // With {1:0.5, 2:0.3, 3:0.2} and sequence [1,2], position 0 gives 0.5/1.0. Position 1
            // leaves out horse 1, giving 0.3/0.5 = 0.6, so the result is 0.3.
            var (remainingSum, remainingCount) = SumUnselected(probabilities, sequence, position);

            // 未選出馬に正の確率を持つ馬がいない場合、残りの着順は一様分布として扱う。
            if (remainingCount <= 0)
                return prob * UniformTailProbability(probabilities.Count - position, sequence.Length - position);

            // 確率和が 0 以下の場合は確率ゼロとして打ち切る。
            if (remainingSum <= 0) return 0.0;

            // The current horse is still counted in remainingSum, so each factor is its share of
            // the horses not yet placed.
            prob *= currentProb / remainingSum;
        }

        return prob;
    }

    /// <summary>
    /// 選出済み馬番を除く確率の合計と、そのうち正の確率を持つ馬の件数を計算する。
    /// </summary>
    private static (double remainingSum, int remainingCount) SumUnselected(
        IDictionary<int, double> probabilities,
        int[] sequence,
        int position)
    {
        // Non-positive values still enter the sum, but only positive ones are counted. This lets
        // the caller tell "no positive horse left" apart from "sum is not positive".
        double remainingSum = 0.0;
        int remainingCount = 0;

        foreach (var kvp in probabilities)
        {
            // Horses already placed at earlier positions are left out, while the current
            // position's horse stays in.
            if (IsSelectedBefore(sequence, position, kvp.Key)) continue;
            remainingSum += kvp.Value;
            if (kvp.Value > 0.0) remainingCount++;
        }

        return (remainingSum, remainingCount);
    }

    /// <summary>指定位置より前に着順へ現れた馬番か</summary>
    private static bool IsSelectedBefore(int[] sequence, int position, int horseNumber)
    {
        // This is a linear scan over earlier positions; callers here pass sequences of at most
        // three horses.
        for (int i = 0; i < position; i++)
        {
            if (sequence[i] == horseNumber) return true;
        }

        return false;
    }

    /// <summary>
    /// 未選出馬に正の確率を持つ馬がいないときの残り着順確率。残りの選出を一様分布として計算する。
    /// </summary>
    private static double UniformTailProbability(int remainingHorseCount, int remainingSelections)
    {
        // The result is 1/(n·(n−1)·…) over the remaining picks. With 3 horses left and 2 picks
        // this gives 1/6, and it returns 0 when more picks remain than horses.
        double prob = 1.0;
        for (int i = 0; i < remainingSelections; i++)
        {
            int denominator = remainingHorseCount - i;
            if (denominator <= 0) return 0.0;
            prob /= denominator;
        }

        return prob;
    }

    /// <summary>
    /// 馬連（無順序2頭の組合せ）の確率を計算
    /// 両方の着順パターン（a→b, b→a）の確率の和
    /// </summary>
    public static double CalculateUmarenProbability(
        IDictionary<int, double> probabilities,
        int horse1,
        int horse2)
    {
        // Adds both orders. With {1:0.5, 2:0.3, 3:0.2}, 1→2 gives 0.3 and 2→1 gives 0.3·0.5/0.7 ≈
        // 0.214, so the sum is about 0.514.
        var forward = CalculateSequentialProbability(probabilities, new[] { horse1, horse2 });
        var reverse = CalculateSequentialProbability(probabilities, new[] { horse2, horse1 });
        return forward + reverse;
    }

    /// <summary>
    /// 馬単（順序ありの2頭の組合せ）の確率を計算
    /// sequence = [1st, 2nd]
    /// </summary>
    public static double CalculateUmatanProbability(
        IDictionary<int, double> probabilities,
        int first,
        int second)
    {
        return CalculateSequentialProbability(probabilities, new[] { first, second });
    }

    /// <summary>
    /// 三連複（無順序3頭の組合せ）の確率を計算
    /// 3!=6 通りの着順パターンの確率の和
    /// </summary>
    public static double CalculateSanrenpukuProbability(
        IDictionary<int, double> probabilities,
        int horse1,
        int horse2,
        int horse3)
    {
        // Sums all six orders of the three horses, since any order gives the same unordered top
        // three.
        return new[]
        {
            new[] { horse1, horse2, horse3 },
            new[] { horse1, horse3, horse2 },
            new[] { horse2, horse1, horse3 },
            new[] { horse2, horse3, horse1 },
            new[] { horse3, horse1, horse2 },
            new[] { horse3, horse2, horse1 }
        }.Sum(p => CalculateSequentialProbability(probabilities, p));
    }

    /// <summary>
    /// 三連単（順序ありの3頭の組合せ）の確率を計算
    /// sequence = [1st, 2nd, 3rd]
    /// </summary>
    public static double CalculateSanrentanProbability(
        IDictionary<int, double> probabilities,
        int first,
        int second,
        int third)
    {
        return CalculateSequentialProbability(probabilities, new[] { first, second, third });
    }

    /// <summary>
    /// 複勝（指定馬が着払対象順位 payoutPlaces 着以内に入る確率）を計算する。
    /// 指定馬が1着・2着・3着となる各着順パターンの確率を payoutPlaces まで積み上げる。
    /// </summary>
    public static double CalculateFukushoProbability(
        IDictionary<int, double> probabilities,
        int horse,
        int payoutPlaces)
    {
        // Checks run in order: null dictionary, then payoutPlaces outside 1–3, then an unknown
        // horse.
        if (probabilities == null) throw new ArgumentNullException(nameof(probabilities));
        if (payoutPlaces < 1 || payoutPlaces > 3) throw new ArgumentOutOfRangeException(nameof(payoutPlaces), payoutPlaces, "複勝の着払対象順位は1〜3で指定してください。");
        if (!probabilities.ContainsKey(horse)) throw new KeyNotFoundException($"Horse number {horse} not found in probabilities");

        // Sorting fixes the summation order, so repeated calls add the floating-point terms in the
        // same order.
        var others = probabilities.Keys.Where(h => h != horse).OrderBy(h => h).ToArray();

        // The horse's win probability, which is the full answer when payoutPlaces is 1.
        var total = CalculateSequentialProbability(probabilities, new[] { horse });  // horse が1着

        if (payoutPlaces == 1)
        {
            return total;
        }

        foreach (var second in others)
        {
            // Each other horse first and this horse second; these events are disjoint, so they are
            // added.
            total += CalculateSequentialProbability(probabilities, new[] { second, horse });  // horse が2着
        }

        if (payoutPlaces == 2)
        {
            return total;
        }

        // Ordered pairs of distinct other horses ahead of this horse; this is quadratic in field
        // size. With three runners and payoutPlaces 3, the total reaches 1.
        foreach (var first in others)
        {
            foreach (var second in others)
            {
                if (first == second) continue;
                total += CalculateSequentialProbability(probabilities, new[] { first, second, horse });  // horse が3着
            }
        }

        return total;
    }

    /// <summary>
    /// ワイド（2頭がともに3着以内に入る確率、無順序）
    /// 残りの各馬との三連複確率の和で求める。
    /// </summary>
    public static double CalculateWideProbability(
        IDictionary<int, double> probabilities,
        int horse1,
        int horse2)
    {
        if (probabilities == null) throw new ArgumentNullException(nameof(probabilities));
        // The two horses are not checked for presence here; an unknown horse throws later from
        // CalculateSequentialProbability.
        if (horse1 == horse2) throw new ArgumentException("ワイドは異なる2頭で指定してください。", nameof(horse2));

        var others = probabilities.Keys.Where(h => h != horse1 && h != horse2).OrderBy(h => h).ToArray();

        // With only two runners, both are always in the top three; this branch uses the quinella
        // probability of the pair.
        if (others.Length == 0)
        {
            // 他に馬がいない場合は馬連の確率で代用する
            return CalculateUmarenProbability(probabilities, horse1, horse2);
        }

        // The events "top three is {horse1, horse2, c}" are disjoint for different c and together
        // cover both horses placing, so their trio probabilities add up.
        return others.Sum(c => CalculateSanrenpukuProbability(probabilities, horse1, horse2, c));
    }

    /// <summary>
    /// 枠連
    /// bracket1 == bracket2 は同枠ゾロ目、bracket1 != bracket2 は異なる枠の組合せ。
    /// bracketByHorse は馬番→枠番の写像（出走馬はすべて含めること。欠落は ArgumentException）
    /// </summary>
    public static double CalculateWakurenProbability(
        IDictionary<int, double> probabilities,
        IReadOnlyDictionary<int, int> bracketByHorse,
        int bracket1,
        int bracket2)
    {
        // Every key in probabilities must have a bracket, or an ArgumentException is thrown before
        // any probability is computed.
        if (probabilities == null) throw new ArgumentNullException(nameof(probabilities));
        if (bracketByHorse == null) throw new ArgumentNullException(nameof(bracketByHorse));

        // 事前条件: 全出走馬が bracketByHorse に含まれること
        foreach (var horse in probabilities.Keys)
        {
            if (!bracketByHorse.ContainsKey(horse))
            {
                throw new ArgumentException($"馬番 {horse} の枠番が指定されていません。出走馬はすべて枠番の写像に含めてください。", nameof(bracketByHorse));
            }
        }

        // 1つ目の枠の全馬をリストアップ
        var horsesInBracket1 = CollectHorsesInBracket(probabilities, bracketByHorse, bracket1);
        // An empty first bracket returns 0 before the second bracket is looked at.
        if (horsesInBracket1.Count == 0) return 0.0;

        if (bracket1 == bracket2)
        {
            // 同枠ゾロ目：同一リスト内からの2頭組合せ
            double prob = 0.0;
            // The i<j loop takes each unordered pair once, so a bracket with a single horse gives
            // 0.
            for (int i = 0; i < horsesInBracket1.Count; i++)
            {
                for (int j = i + 1; j < horsesInBracket1.Count; j++)
                {
                    prob += CalculateUmarenProbability(probabilities, horsesInBracket1[i], horsesInBracket1[j]);
                }
            }

            return prob;
        }

        var horsesInBracket2 = CollectHorsesInBracket(probabilities, bracketByHorse, bracket2);
        // An empty second bracket gives 0 as well.
        if (horsesInBracket2.Count == 0) return 0.0;

        // 異なる枠：2つのリストから1頭ずつ
        double crossProb = 0.0;
        // Because the brackets differ, each pair is a distinct top-two set, so their quinella
        // probabilities add without double counting.
        foreach (var h1 in horsesInBracket1)
        {
            foreach (var h2 in horsesInBracket2)
            {
                crossProb += CalculateUmarenProbability(probabilities, h1, h2);
            }
        }

        return crossProb;
    }

    private static List<int> CollectHorsesInBracket(
        IDictionary<int, double> probabilities,
        IReadOnlyDictionary<int, int> bracketByHorse,
        int bracket)
    {
        // Keeps bracket members that also appear in probabilities and drops map entries with no
        // probability, sorted ascending so summation order is fixed.
        return bracketByHorse
            .Where(kv => kv.Value == bracket && probabilities.ContainsKey(kv.Key))
            .Select(kv => kv.Key)
            .OrderBy(h => h)
            .ToList();
    }
}
