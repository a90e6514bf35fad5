/*
 * Expands the horses chosen for each of the five WIN5 legs into every possible ticket, then
 * scores, sorts and ranks them. Generate orders the legs by RaceIndex and runs a recursive Fill
 * that writes one horse number per leg into a shared picks buffer. At depth five it hands the
 * buffer to Build, which multiplies the legs' win probabilities and odds and looks up popularity
 * and finishing position for each pick. The finished items are sorted by predicted probability,
 * with ties broken by horse numbers, and numbered from 1.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>
/// 最適化結果で選んだ馬から WIN5 の全組み合わせを作り、予測的中確率の高い順に並べる。
/// </summary>
public static class Win5CombinationGenerator
{
    /// <param name="result">最適化結果 (5 レース分の選択馬)。</param>
    /// <param name="win5Info">対象 5 レースの情報 (着順の表示に使う)。</param>
    /// <param name="ninkiPerRace">レースごとの馬番 → 単勝人気 (未取得の馬は含まない)。</param>
    public static IEnumerable<Win5CombinationItem> Generate(
        Win5OptimizationResult result,
        Win5Info win5Info,
        IReadOnlyList<Dictionary<int, int>> ninkiPerRace)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(win5Info);
        ArgumentNullException.ThrowIfNull(ninkiPerRace);

        // Sorting by RaceIndex makes position i in picks, the item arrays and ninkiPerRace refer
        // to the same leg. ninkiPerRace is indexed by this position, not by RaceIndex.
        var legs = result.RacePredictions.OrderBy(r => r.RaceIndex).ToList();
        // With any leg count other than five, or a leg with no selected horse, the result is empty
        // rather than a partial set of tickets.
        if (legs.Count != 5 || legs.Any(l => l.SelectedUmabans.Count == 0))
        {
            return Array.Empty<Win5CombinationItem>();
        }

        var items = new List<Win5CombinationItem>();
        // The buffer is shared and overwritten by every branch of the recursion. Build keeps a
        // copy of it through ToArray.
        var picks = new int[5];
        // The item count is the product of the per-leg selection counts. For example, 2×3×1×2×2
        // selections give 24 tickets.
        Fill(0);

        void Fill(int leg)
        {
            if (leg == 5)
            {
                items.Add(Build(legs, win5Info, ninkiPerRace, picks));
                return;
            }
            foreach (var umaban in legs[leg].SelectedUmabans)
            {
                picks[leg] = umaban;
                Fill(leg + 1);
            }
        }

        // Horse numbers are padded to two digits so that ordinal string order matches numeric
        // order. For example, "02-…" sorts before "10-…", where unpadded "10" would sort before
        // "2".
        var ordered = items
            .OrderByDescending(i => i.PredictedProbability)
            .ThenBy(i => string.Join("-", i.Umabans.Select(u => u.ToString("D2"))), StringComparer.Ordinal)
            .ToList();
        // Rank is 1-based and follows the sorted order, so rank 1 is the most probable ticket.
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Rank = i + 1;
        }
        return ordered;
    }

    /// <summary>見出し (例: 2×3×1×2×2 = 24点)。</summary>
    public static string GetHeaderDisplay(IReadOnlyList<int> selectionCounts, int combinationCount) =>
        $"{string.Join("×", selectionCounts)} = {combinationCount:N0}点";

    private static Win5CombinationItem Build(
        IReadOnlyList<Win5RacePrediction> legs,
        Win5Info win5Info,
        IReadOnlyList<Dictionary<int, int>> ninkiPerRace,
        int[] picks)
    {
        var item = new Win5CombinationItem { Umabans = picks.ToArray() };
        var probability = 1f;
        var oddsProduct = 1m;
        for (var i = 0; i < 5; i++)
        {
            // A pick that is missing from the leg's predictions contributes probability 0 and odds
            // 0, which zeroes both products.
            var horse = legs[i].HorsePredictions.FirstOrDefault(h => h.Umaban == picks[i]);
            probability *= horse?.WinProbability ?? 0f;
            item.WinOdds[i] = horse?.WinOdds ?? 0m;
            oddsProduct *= item.WinOdds[i];
            // Popularity is 0 when ninkiPerRace has no entry for this leg or no entry for this
            // horse.
            item.Ninkis[i] = i < ninkiPerRace.Count && ninkiPerRace[i].TryGetValue(picks[i], out var ninki) ? ninki : 0;
            var race = win5Info.Races.FirstOrDefault(r => r.RaceIndex == legs[i].RaceIndex);
            // Finishing position is 0 when the race, the horse or its KakuteiJyuni value is
            // absent.
            item.Chakujuns[i] = race?.Horses.FirstOrDefault(h => h.Umaban == picks[i])?.KakuteiJyuni ?? 0;
        }

        item.PredictedProbability = probability;
        // A leg without odds makes the product unknown (0), shown as "-".
        item.OddsProduct = oddsProduct;
        // This is the odds product scaled by a stake of 100. For example, odds of 2.0, 3.0, 1.5,
        // 4.0 and 2.0 give a product of 72 and a payout of 7200.
        item.VirtualPayout = oddsProduct * 100m;
        // Unknown popularity values (0) are left out of the statistics. If every leg is unknown,
        // the average, minimum and maximum are all 0.
        var known = item.Ninkis.Where(n => n > 0).ToList();
        item.AverageNinki = known.Count > 0 ? known.Average() : 0;
        item.MinNinki = known.Count > 0 ? known.Min() : 0;
        item.MaxNinki = known.Count > 0 ? known.Max() : 0;
        // This counts the legs whose pick finished first. The ticket is a hit only when all five
        // did.
        item.PayoutLevel = item.Chakujuns.Count(c => c == 1);
        item.IsHit = item.PayoutLevel == 5;
        return item;
    }
}
