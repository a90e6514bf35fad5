/*
 * Chooses how many horses to back in each of five races, always taking each race's most probable
 * horses first, so a bet is described by five counts whose product is the number of 100-yen
 * combinations. Optimize turns a budget into a combination limit and tries every count pattern
 * under it, scoring each by hit probability or by an expected-value formula built from weighted
 * odds and a carryover. OptimizeByTargetProbability instead looks for the cheapest pattern whose
 * hit probability reaches a target. Both public methods validate the same five-race input, sort
 * each race by win probability, and hand the sorted lists to a private search. They then rebuild
 * copies of the predictions with selection flags, per-race probability sums, odds shares and the
 * overall probability. The same sorted lists are used by the search and by result building, so a
 * count n always means the first n horses of one ordering.
 */
using GalreMex.Services.Win5.Models;
using Serilog;

namespace GalreMex.Services.Win5;

/// <summary>
/// WIN5最適解計算サービス
/// 3つの戦略モード: 確率最大化 / 合成オッズ最大化 / 目標確率ベース
/// </summary>
public class Win5OptimizationService : IWin5OptimizationService
{
    /// <summary>
    /// 最大組み合わせ数の上限（10万通り）
    /// 実運用での計算時間とコストのバランスを考慮
    /// </summary>
    private const int MaxCombinationsToExplore = 100_000;

    /// <summary>
    /// WIN5払戻推定時の補正係数
    /// </summary>
    private const float Win5PayoutCorrection = 2.136f;

    /// <summary>
    /// WIN5の最適解を計算する
    /// </summary>
    /// <param name="racePredictions">5レース分の予測結果（各レースの頭数に応じた馬予測）</param>
    /// <param name="budget">予算（円）。100円以上。10,000,000円を超える場合は上限に丸める</param>
    /// <param name="carryoverAmount">キャリーオーバー金額（初期 0円）</param>
    /// <param name="mode">最適化モード（デフォルトは確率最大化）</param>
    /// <returns>最適化結果（選択構成、組み合わせ数、必要金額、的中確率）</returns>
    /// <exception cref="ArgumentException">パラメータが不正な場合</exception>
    public Win5OptimizationResult Optimize(
        IReadOnlyList<Win5RacePrediction> racePredictions,
        int budget,
        long carryoverAmount = 0,
        Win5OptimizationMode mode = Win5OptimizationMode.ProbabilityMaximization)
    {
        // バリデーション
        if (racePredictions == null || racePredictions.Count != 5)
        {
            // A null list or any count other than five is rejected, since the search and result
            // loops index races 0 to 4 directly.
            throw new ArgumentException("racePredictions must contain exactly 5 races");
        }

        // Each race needs at least one horse: the search starts every count at 1, so an empty race
        // would leave no pattern to evaluate.
        for (int raceNo = 0; raceNo < 5; raceNo++)
        {
            var r = racePredictions[raceNo];
            if (r.HorsePredictions == null || r.HorsePredictions.Count == 0)
            {
                // The message uses a 1-based race number while the loop index is 0-based.
                throw new ArgumentException(
                    $"Race {raceNo + 1} has no horse predictions");
            }
        }

        // Under 100 yen not even one combination can be bought, and budget / 100 below would be 0.
        if (budget < 100)
        {
            throw new ArgumentException("budget must be at least 100 yen");
        }

        // Budgets above 10,000,000 yen are clamped rather than rejected, and the clamped value is
        // what the result reports as Budget.
        if (budget > 10_000_000)
        {
            budget = 10_000_000;
            Log.Warning("Budget exceeds maximum ({MaxBudget} yen), capped to maximum",
                10_000_000);
        }

        // 予算を制限数に変換（1組=100円）
        var maxCombinations = budget / 100;

        // The combination limit comes from integer division, so any remainder is dropped: a
        // 1,050-yen budget gives 10 combinations. The logged value comes before the 100,000
        // exploration cap, so it can exceed what the search actually allows.
        Log.Debug("WIN5 Optimization: budget={Budget}, maxCombinations={MaxCombinations}, mode={Mode}",
            budget, maxCombinations, mode);

        // 確率降順でソート
        var sortedRaces = racePredictions
            .Select(rp =>
                rp.HorsePredictions.OrderByDescending(hp => hp.WinProbability).ToList())
            .ToList();

        // 最適値を計算
        var optimization = FindBestCombination(sortedRaces, maxCombinations, mode, carryoverAmount);

        // 結果を構築
        var resultRacePredictions = new List<Win5RacePrediction>();

        // Rebuilds each race from the winning counts: the first selectionCount horses of the
        // probability-sorted list are the picks, while the horse list keeps the caller's original
        // order and only IsSelected differs.
        for (int i = 0; i < 5; i++)
        {
            var rp = racePredictions[i];
            var selectionCount = optimization.SelectionCounts[i];

            // 選択されたUmaban
            var selectedUmabans = sortedRaces[i]
                .Take(selectionCount)
                .Select(hp => hp.Umaban)
                .ToList();

            // 選択確率を計算（確率合計）
            var selectionProbability = sortedRaces[i]
                .Take(selectionCount)
                .Sum(hp => hp.WinProbability);

            // 予測結果に選択フラグを設定
            var updatedPredictions = rp.HorsePredictions
                .Select(hp => new Win5HorsePrediction
                {
                    Umaban = hp.Umaban,
                    Bamei = hp.Bamei,
                    WinProbability = hp.WinProbability,
                    WinOdds = hp.WinOdds,
                    IsSelected = selectedUmabans.Contains(hp.Umaban),
                })
                .ToList();

            // New prediction objects are created, so the caller's inputs are not modified here;
            // OddsShare is filled in by the next loop through this list.
            resultRacePredictions.Add(new Win5RacePrediction
            {
                RaceIndex = rp.RaceIndex,
                RaceInfo = rp.RaceInfo,
                HorsePredictions = updatedPredictions,
                SelectedUmabans = selectedUmabans,
                SelectionProbability = selectionProbability,
                ModelName = rp.ModelName,
                ModelRole = rp.ModelRole,
            });
        }

        // 全体の的中確率を計算
        var totalWin5Probability = resultRacePredictions
            .Select(rp => rp.SelectionProbability)
            .Aggregate(1.0f, (acc, p) => acc * p);

        // 各レースで選択された馬のオッズシェアを計算
        var totalOddsShareProduct = 1.0f;
        // OddsShare compares the selected horses' implied market probability (1/odds) with that of
        // the whole field. Example: odds 2.0, 4.0 and 4.0 give inverses 0.5, 0.25 and 0.25, so
        // picking only the 2.0 horse yields 0.5. Picks follow the probability order, not the odds
        // order.
        for (int i = 0; i < 5; i++)
        {
            var allHorses = sortedRaces[i];  // 全馬（確率降順）
            var selectionCount = optimization.SelectionCounts[i];

            // 全馬のオッズ逆数の合計（オッズ>0のみ採用）
            var totalInverseOdds = allHorses
                .Where(h => h.WinOdds > 0)
                .Sum(h => 1.0f / (float)h.WinOdds);
            // A race with no positive odds is skipped: its OddsShare is not set here and the
            // running product is left unchanged, as if that race contributed 1.
            if (totalInverseOdds <= 0) continue;

            // 選択馬（picks 頭目まで）の合計
            var selectedInverseOdds = allHorses
                .Take(selectionCount)
                .Where(h => h.WinOdds > 0)
                .Sum(h => 1.0f / (float)h.WinOdds);

            // Horses with zero or negative odds are dropped from both sums, and the selected
            // horses are a subset of the field, so the share falls between 0 and 1.
            var oddsShare = selectedInverseOdds / totalInverseOdds;
            resultRacePredictions[i].OddsShare = oddsShare;
            totalOddsShareProduct *= oddsShare;
        }

        // TotalCost is the combination count at 100 yen each: pattern [2,1,3,1,2] is 12
        // combinations and 1,200 yen. Budget is the possibly clamped budget, not the cost.
        return new Win5OptimizationResult
        {
            RacePredictions = resultRacePredictions,
            CombinationCount = optimization.CombinationCount,
            TotalCost = optimization.CombinationCount * 100,
            Win5Probability = totalWin5Probability,
            OddsShareProduct = totalOddsShareProduct,
            Budget = budget,
            SelectionCounts = optimization.SelectionCounts.ToList(),
            Mode = mode,
        };
    }

    /// <summary>
    /// 最適な組み合わせを探索（総当たり）
    /// </summary>
    private OptimizationResult FindBestCombination(
        List<List<Win5HorsePrediction>> sortedRaces,
        int maxCombinations,
        Win5OptimizationMode mode,
        long carryoverAmount)
    {
        // Starting from float.MinValue lets the first pattern win even when the expected-value
        // metric is negative. Because maxCombinations is at least 1, the all-ones pattern always
        // passes the limit check.
        float bestMetric = float.MinValue;
        int[] bestSelectionCounts = new int[5];
        int bestCombinationCount = 0;
        float bestProbability = 0;

        // Each count runs from 1 to that race's head count; the limit is the smaller of the
        // budget-derived count and the 100,000 exploration cap.
        var maxCounts = sortedRaces.Select(horses => horses.Count).ToArray();
        var actualMaxCombinations = Math.Min(maxCombinations, MaxCombinationsToExplore);

        // n1 × n2 × n3 × n4 × n5 の総当たり
        for (int n1 = 1; n1 <= maxCounts[0]; n1++)
        {
            for (int n2 = 1; n2 <= maxCounts[1]; n2++)
            {
                for (int n3 = 1; n3 <= maxCounts[2]; n3++)
                {
                    for (int n4 = 1; n4 <= maxCounts[3]; n4++)
                    {
                        for (int n5 = 1; n5 <= maxCounts[4]; n5++)
                        {
                            // The product is the number of tickets, one horse from each race's
                            // selection: 3×2×1×4×1 = 24.
                            var combinationCount = n1 * n2 * n3 * n4 * n5;

                            // 制限チェック
                            if (combinationCount > actualMaxCombinations)
                            {
                                // Patterns over the limit are skipped one by one rather than
                                // ending a loop, so every pattern is still visited even when most
                                // exceed the limit.
                                continue;
                            }

                            // 的中確率を計算
                            var p1 = sortedRaces[0].Take(n1).Sum(hp => hp.WinProbability);
                            // Each sum is the coverage of race i's top n horses, recomputed from
                            // the sorted list for every pattern.
                            var p2 = sortedRaces[1].Take(n2).Sum(hp => hp.WinProbability);
                            var p3 = sortedRaces[2].Take(n3).Sum(hp => hp.WinProbability);
                            var p4 = sortedRaces[3].Take(n4).Sum(hp => hp.WinProbability);
                            var p5 = sortedRaces[4].Take(n5).Sum(hp => hp.WinProbability);

                            // Races are treated as independent, so the hit probability is the
                            // product of per-race coverage: 0.5 × 0.6 × 0.4 × 0.7 × 0.5 = 0.042.
                            var win5Probability = p1 * p2 * p3 * p4 * p5;

                            float metric;
                            // Only ProbabilityMaximization scores by raw probability; every other
                            // mode value takes the expected-value branch.
                            if (mode == Win5OptimizationMode.ProbabilityMaximization)
                            {
                                metric = win5Probability;
                            }
                            else
                            {
                                // 合成オッズ最大化: 推定払戻（キャリーオーバー込み）×的中確率 − 購入金額
                                var odds1 = CalculateWeightedAverageOdds(sortedRaces[0].Take(n1));
                                // Each race contributes the probability-weighted average odds of
                                // its selected horses, which is at least 1.0.
                                var odds2 = CalculateWeightedAverageOdds(sortedRaces[1].Take(n2));
                                var odds3 = CalculateWeightedAverageOdds(sortedRaces[2].Take(n3));
                                var odds4 = CalculateWeightedAverageOdds(sortedRaces[3].Take(n4));
                                var odds5 = CalculateWeightedAverageOdds(sortedRaces[4].Take(n5));

                                // The payout estimate multiplies the five weighted odds, scales
                                // them by Win5PayoutCorrection and by 100 yen per ticket, then
                                // adds the carryover. Example: odds 2, 3, 2, 5 and 4 give 240 ×
                                // 2.136 × 100 = 51,264 yen before carryover.
                                var expectedPayout =
                                    (decimal)(odds1 * odds2 * odds3 * odds4 * odds5 * Win5PayoutCorrection) * 100m
                                    + carryoverAmount;
                                // The metric is expected return minus cost. With probability 0.02,
                                // no carryover and 24 combinations, it is 0.02 × 51,264 − 2,400 =
                                // 1,025.28 − 2,400 = −1,374.72.
                                metric = (float)((decimal)win5Probability * expectedPayout - combinationCount * 100m);
                            }

                            // 最適値を更新
                            if (metric > bestMetric)
                            {
                                // The strict comparison keeps the first pattern found on ties,
                                // which is the one earliest in n1-to-n5 loop order.
                                bestMetric = metric;
                                bestSelectionCounts = new[] { n1, n2, n3, n4, n5 };
                                bestCombinationCount = combinationCount;
                                bestProbability = win5Probability;
                            }
                        }
                    }
                }
            }
        }

        Log.Debug("WIN5 Optimization ({Mode}): best pattern [{N1},{N2},{N3},{N4},{N5}], combinations={Count}, probability={Prob:F6}",
            mode, bestSelectionCounts[0], bestSelectionCounts[1],
            bestSelectionCounts[2], bestSelectionCounts[3], bestSelectionCounts[4],
            bestCombinationCount, bestProbability);

        // The probability is returned with the counts, but Optimize recomputes it from
        // SelectionCounts when building the result.
        return new OptimizationResult
        {
            SelectionCounts = bestSelectionCounts,
            CombinationCount = bestCombinationCount,
            Win5Probability = bestProbability,
        };
    }

    /// <summary>
    /// 選んだ馬のオッズの重み付き平均を計算（勝つ確率で重み付け）
    /// </summary>
    /// <param name="horses">選んだ馬のリスト</param>
    /// <returns>重み付き平均オッズ</returns>
    private float CalculateWeightedAverageOdds(IEnumerable<Win5HorsePrediction> horses)
    {
        // The input is a lazy Take, so it is turned into a list once before being summed twice.
        var horsesList = horses.ToList();
        if (horsesList.Count == 0)
        {
            // An empty selection returns the neutral factor 1.0, which leaves the odds product
            // unchanged.
            return 1.0f;
        }

        float totalProbability = horsesList.Sum(h => h.WinProbability);
        // If the probabilities sum to zero or less, the weighted average has no divisor, so 1.0 is
        // returned here as well.
        if (totalProbability <= 0)
        {
            return 1.0f;
        }

        // 確率で重み付けした平均オッズ = Σ(確率 × オッズ) / Σ確率
        float weightedAverageOdds = horsesList.Sum(h =>
        {
            // Missing or non-positive odds count as 1.0, and the final average is floored at 1.0.
            // Example: probabilities 0.3 and 0.1 with odds 3.0 and 8.0 give (0.9 + 0.8) / 0.4 =
            // 4.25.
            var odds = h.WinOdds > 0 ? (float)h.WinOdds : 1.0f;
            return h.WinProbability * odds;
        }) / totalProbability;

        // 最小値は 1.0
        return Math.Max(weightedAverageOdds, 1.0f);
    }

    /// <summary>
    /// 目標的中確率から最小点数を探索（目標確率ベースのステーキング）
    /// </summary>
    /// <param name="racePredictions">5レース分の予測結果</param>
    /// <param name="targetProbability">目標的中確率（0 exclusive 〜 1.0 inclusive）</param>
    /// <param name="carryoverAmount">キャリーオーバー金額（初期 0円）</param>
    /// <returns>最適化結果（目標確率を達成する最小点数）</returns>
    public Win5OptimizationResult OptimizeByTargetProbability(
        IReadOnlyList<Win5RacePrediction> racePredictions,
        float targetProbability,
        long carryoverAmount = 0)
    {
        // バリデーション
        if (racePredictions == null || racePredictions.Count != 5)
        {
            // Validation matches Optimize, except that a target probability replaces the budget.
            throw new ArgumentException("racePredictions must contain exactly 5 races");
        }

        for (int raceNo = 0; raceNo < 5; raceNo++)
        {
            var r = racePredictions[raceNo];
            if (r.HorsePredictions == null || r.HorsePredictions.Count == 0)
            {
                throw new ArgumentException(
                    $"Race {raceNo + 1} has no horse predictions");
            }
        }

        // Only targets in (0, 1] are accepted; a target of 0 or less would be met by every pattern
        // with a non-negative probability.
        if (targetProbability <= 0 || targetProbability > 1.0f)
        {
            throw new ArgumentException("targetProbability must be between 0 (exclusive) and 1.0 (inclusive)");
        }

        Log.Debug("WIN5 TargetProbability Optimization: target={Target:F4}", targetProbability);

        // 確率降順でソート
        var sortedRaces = racePredictions
            .Select(rp =>
                rp.HorsePredictions.OrderByDescending(hp => hp.WinProbability).ToList())
            .ToList();

        // 目標確率を達成する最小点数を探索
        var optimization = FindMinCostCombination(sortedRaces, targetProbability);

        // 結果を構築
        var resultRacePredictions = new List<Win5RacePrediction>();

        // Result building mirrors Optimize. The counts here come from the cheapest pattern that
        // reaches the target, or from the fallback if none does.
        for (int i = 0; i < 5; i++)
        {
            var rp = racePredictions[i];
            var selectionCount = optimization.SelectionCounts[i];

            // 選択されたUmaban
            var selectedUmabans = sortedRaces[i]
                .Take(selectionCount)
                .Select(hp => hp.Umaban)
                .ToList();

            // 選択確率を計算（確率合計）
            var selectionProbability = sortedRaces[i]
                .Take(selectionCount)
                .Sum(hp => hp.WinProbability);

            // 予測結果に選択フラグを設定
            var updatedPredictions = rp.HorsePredictions
                .Select(hp => new Win5HorsePrediction
                {
                    Umaban = hp.Umaban,
                    Bamei = hp.Bamei,
                    WinProbability = hp.WinProbability,
                    WinOdds = hp.WinOdds,
                    IsSelected = selectedUmabans.Contains(hp.Umaban),
                })
                .ToList();

            resultRacePredictions.Add(new Win5RacePrediction
            {
                RaceIndex = rp.RaceIndex,
                RaceInfo = rp.RaceInfo,
                HorsePredictions = updatedPredictions,
                SelectedUmabans = selectedUmabans,
                SelectionProbability = selectionProbability,
                ModelName = rp.ModelName,
                ModelRole = rp.ModelRole,
            });
        }

        // 全体の的中確率を計算
        var totalWin5Probability = resultRacePredictions
            .Select(rp => rp.SelectionProbability)
            .Aggregate(1.0f, (acc, p) => acc * p);

        // 各レースで選択された馬のオッズシェアを計算
        var totalOddsShareProduct = 1.0f;
        for (int i = 0; i < 5; i++)
        {
            var allHorses = sortedRaces[i];  // 全馬（確率降順）
            var selectionCount = optimization.SelectionCounts[i];

            // 全馬のオッズ逆数の合計（オッズ>0のみ採用）
            var totalInverseOdds = allHorses
                .Where(h => h.WinOdds > 0)
                .Sum(h => 1.0f / (float)h.WinOdds);
            // A race with no positive odds leaves OddsShare unset and does not change the product.
            if (totalInverseOdds <= 0) continue;

            // 選択馬（picks 頭目まで）の合計
            var selectedInverseOdds = allHorses
                .Take(selectionCount)
                .Where(h => h.WinOdds > 0)
                .Sum(h => 1.0f / (float)h.WinOdds);

            var oddsShare = selectedInverseOdds / totalInverseOdds;
            resultRacePredictions[i].OddsShare = oddsShare;
            totalOddsShareProduct *= oddsShare;
        }

        // 目標達成判定
        var isTargetAchieved = totalWin5Probability >= targetProbability;

        // Budget is set to the required cost because no budget was given. Mode is reported as
        // ProbabilityMaximization, and InputMode marks the target-based search. IsTargetAchieved
        // is recomputed from the rebuilt probability, which is formed the same way as in the
        // search, so a fallback result reports false.
        return new Win5OptimizationResult
        {
            RacePredictions = resultRacePredictions,
            CombinationCount = optimization.CombinationCount,
            TotalCost = optimization.CombinationCount * 100,
            Win5Probability = totalWin5Probability,
            OddsShareProduct = totalOddsShareProduct,
            Budget = optimization.CombinationCount * 100, // 必要な金額をBudgetに設定
            SelectionCounts = optimization.SelectionCounts.ToList(),
            Mode = Win5OptimizationMode.ProbabilityMaximization,
            InputMode = Win5OptimizationInputMode.TargetProbabilityBased,
            TargetProbability = targetProbability,
            IsTargetAchieved = isTargetAchieved,
        };
    }

    /// <summary>
    /// 目標確率を達成する最小組み合わせ数を探索
    /// </summary>
    /// <param name="sortedRaces">レースごとに確率降順でソート済みの馬予測リスト</param>
    /// <param name="targetProbability">目標的中確率</param>
    /// <returns>見つかった最適な組み合わせ（達成できない場合は探索上限内の最大確率）</returns>
    private OptimizationResult FindMinCostCombination(
        List<List<Win5HorsePrediction>> sortedRaces,
        float targetProbability)
    {
        // 達成可能な最小点数を見つける
        int bestCombinationCount = int.MaxValue;
        // int.MaxValue marks that no pattern has reached the target yet.
        int[] bestSelectionCounts = new int[5];

        // フォールバック用（達成できない場合）
        int[] fallbackSelectionCounts = new int[5];
        // The fallback starts at probability 0 with all-zero counts. If no pattern ever has a
        // positive probability, those zero counts are returned unchanged and no horse is selected.
        int fallbackCombinationCount = 0;
        float fallbackProbability = 0;

        // Unlike the budget search, only the fixed 100,000 cap limits patterns here.
        var maxCounts = sortedRaces.Select(horses => horses.Count).ToArray();

        // n1 × n2 × n3 × n4 × n5 の総当たり
        for (int n1 = 1; n1 <= maxCounts[0]; n1++)
        {
            for (int n2 = 1; n2 <= maxCounts[1]; n2++)
            {
                for (int n3 = 1; n3 <= maxCounts[2]; n3++)
                {
                    for (int n4 = 1; n4 <= maxCounts[3]; n4++)
                    {
                        for (int n5 = 1; n5 <= maxCounts[4]; n5++)
                        {
                            var combinationCount = n1 * n2 * n3 * n4 * n5;

                            // 制限チェック（計算時間対策）
                            if (combinationCount > MaxCombinationsToExplore)
                            {
                                continue;
                            }

                            // 的中確率を計算
                            var p1 = sortedRaces[0].Take(n1).Sum(hp => hp.WinProbability);
                            var p2 = sortedRaces[1].Take(n2).Sum(hp => hp.WinProbability);
                            var p3 = sortedRaces[2].Take(n3).Sum(hp => hp.WinProbability);
                            var p4 = sortedRaces[3].Take(n4).Sum(hp => hp.WinProbability);
                            var p5 = sortedRaces[4].Take(n5).Sum(hp => hp.WinProbability);
                            // The product is computed as in FindBestCombination, so the same
                            // pattern gives the same probability in both searches.
                            var win5Probability = p1 * p2 * p3 * p4 * p5;

                            // フォールバック用：最大確率を記録
                            if (win5Probability > fallbackProbability)
                            {
                                // The strict comparison keeps the first pattern that reaches the
                                // highest probability, whatever its cost.
                                fallbackProbability = win5Probability;
                                fallbackSelectionCounts = new[] { n1, n2, n3, n4, n5 };
                                fallbackCombinationCount = combinationCount;
                            }

                            // 目標確率を達成するかチェック
                            if (win5Probability >= targetProbability)
                            {
                                // より少ない点数で達成できるか
                                if (combinationCount < bestCombinationCount)
                                {
                                    // Among patterns that meet the target, the smallest product
                                    // wins. On equal cost, the first pattern in loop order is
                                    // kept, even if a later one has a higher probability.
                                    bestCombinationCount = combinationCount;
                                    bestSelectionCounts = new[] { n1, n2, n3, n4, n5 };
                                }
                            }
                        }
                    }
                }
            }
        }

        // 目標確率を達成できた場合
        if (bestCombinationCount < int.MaxValue)
        {
            Log.Debug("WIN5 TargetProbability: achieved with pattern [{N1},{N2},{N3},{N4},{N5}], combinations={Count}",
                bestSelectionCounts[0], bestSelectionCounts[1], bestSelectionCounts[2],
                bestSelectionCounts[3], bestSelectionCounts[4], bestCombinationCount);

            // Win5Probability is left at its default here; the caller recomputes the probability
            // from SelectionCounts.
            return new OptimizationResult
            {
                SelectionCounts = bestSelectionCounts,
                CombinationCount = bestCombinationCount,
            };
        }

        // 目標確率を達成できなかった場合：最大確率の組み合わせを返す
        Log.Warning("WIN5 TargetProbability: target {Target:F4} not achieved, fallback to max probability {MaxProb:F6}",
            targetProbability, fallbackProbability);

        // When the target is out of reach within the cap, the highest-probability pattern found is
        // returned together with its combination count.
        return new OptimizationResult
        {
            SelectionCounts = fallbackSelectionCounts,
            CombinationCount = fallbackCombinationCount,
            Win5Probability = fallbackProbability,
        };
    }

    /// <summary>
    /// 最適化の計算結果
    /// </summary>
    private class OptimizationResult
    {
        /// <summary>
        /// レースごとの選択馬数（長さ5）
        /// </summary>
        public int[] SelectionCounts { get; set; } = new int[5];

        /// <summary>
        /// 組み合わせ数
        /// </summary>
        public int CombinationCount { get; set; }

        /// <summary>
        /// 的中確率
        /// </summary>
        public float Win5Probability { get; set; }
    }
}
