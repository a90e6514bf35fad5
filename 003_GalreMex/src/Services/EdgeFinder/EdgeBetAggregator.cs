/*
 * Turns successful race predictions into a flat, display-sorted list of edge bets. For each usable
 * race and each distinct bet type, Aggregate asks the expected-value calculator for candidate
 * items and keeps those at or above the threshold. Each kept item is copied into an EdgeBet by
 * Project, which also builds the race and bet-type labels. A recommended stake is then attached by
 * ApplyRecommendedStake. SortForDisplay orders the finished list, and it is public so callers can
 * re-sort edges they already hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalreMex.Infrastructure;
using GalreMex.Services.EdgeFinder.Models;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.Staking;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.EdgeFinder;

/// <summary>
/// 全レース全券種を横断して Edge を集計する。
/// <para>
/// 入力は予測結果・EV 計算機・閾値・券種集合、出力は Edge 一覧。
/// </para>
/// </summary>
public static class EdgeBetAggregator
{
    /// <summary>
    /// <paramref name="results"/> の各レースについて <paramref name="betTypes"/> の
    /// 期待値を計算し、閾値を満たす Edge を全体で集めて並び順つきで返す。
    /// </summary>
    /// <param name="results">集計対象の予測結果 (失敗結果は自前で除外する)。</param>
    /// <param name="calculator">期待値計算機。</param>
    /// <param name="threshold">期待値が <c>threshold</c> を下回る Edge を除外する。</param>
    /// <param name="betTypes">集計対象の券種集合。重複は除去する。</param>
    /// <param name="cancellationToken">キャンセル。</param>
    public static List<EdgeBet> Aggregate(
        IReadOnlyList<PredictionResult> results,
        IExpectedValueCalculator calculator,
        double threshold,
        IReadOnlyCollection<EdgeBetType> betTypes,
        decimal stakingBankroll = 0m, int stakingFractionPercent = 0, bool stakingLocked = false,
        CancellationToken cancellationToken = default)
    {
        // Null results, calculator or bet types make the method return this empty list instead of
        // throwing.
        var edges = new List<EdgeBet>();
        if (results == null || calculator == null || betTypes == null)
        {
            return edges;
        }

        foreach (var result in results)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Failed results, and results whose horse list is null or empty, are skipped whole, so
            // they never reach the calculator.
            if (result == null || !result.IsSuccess || result.Horses is not { Count: > 0 })
            {
                continue;
            }

            // Distinct runs again for every race, so each bet type is calculated once per race
            // even when the caller passes duplicates.
            foreach (var betType in betTypes.Distinct())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var calc = Calculate(calculator, betType, result.RaceId, result.Horses);
                // A failed calculation drops only this bet type for this race; the other types and
                // races still go on.
                if (!calc.IsSuccess)
                {
                    continue;
                }

                foreach (var item in calc.Value)
                {
                    // The threshold is inclusive. With a threshold of 1.0, an item at 1.0 is kept
                    // and one at 0.99 is dropped, as is any item with no valid expected value.
                    if (!item.HasValidExpectedValue || item.ExpectedValue.Value < threshold)
                    {
                        continue;
                    }

                    var edge = Project(result, betType, item);
                    // The stake is set on each edge before sorting, because the staking inputs are
                    // the same for the whole run.
                    ApplyRecommendedStake(edge, stakingBankroll, stakingFractionPercent, stakingLocked);
                    edges.Add(edge);
                }
            }
        }

        return SortForDisplay(edges);
    }

    /// <summary>
    /// 並び順は画面用 (期待値降順 → レース番号 → 券種)。
    /// </summary>
    public static List<EdgeBet> SortForDisplay(IEnumerable<EdgeBet> edges)
    {
        if (edges == null)
        {
            return new List<EdgeBet>();
        }

        // Higher expected value comes first. Ties go by ascending race number, then by the BetType
        // enum order. LINQ ordering is stable, so edges tied on all three keep their insertion
        // order. For example, two edges at 1.5 in races 3 and 1 come out as race 1, then race 3.
        return edges
            .OrderByDescending(e => e.ExpectedValue)
            .ThenBy(e => e.RaceNum)
            .ThenBy(e => e.BetType)
            .ToList();
    }

    /// <summary>
    /// 1 券種分の期待値を計算する。
    /// </summary>
    private static Result<List<ExpectedValueItem>> Calculate(
        IExpectedValueCalculator calculator, EdgeBetType betType, string raceId, List<HorsePrediction> horses)
    {
        // The EdgeBetType is translated to the calculator's BetTabKind before the call. Any value
        // with no mapping is passed as Overview.
        return calculator.Calculate(ToBetTabKind(betType), raceId, horses);
    }

    /// <summary>
    /// Edge 券種 (EdgeBetType) を BetTabKind へ写像する。Wakuren は Overview に丸めず Wakuren を
    /// そのまま渡して呼ぶ。
    /// </summary>
    private static BetTabKind ToBetTabKind(EdgeBetType betType) => betType switch
    {
        EdgeBetType.Tansho => BetTabKind.Tansho,
        EdgeBetType.Fukusho => BetTabKind.Fukusho,
        EdgeBetType.Wakuren => BetTabKind.Wakuren,
        EdgeBetType.Umaren => BetTabKind.Umaren,
        EdgeBetType.Wide => BetTabKind.Wide,
        EdgeBetType.Umatan => BetTabKind.Umatan,
        EdgeBetType.Sanrenpuku => BetTabKind.Sanrenpuku,
        EdgeBetType.Sanrentan => BetTabKind.Sanrentan,
        _ => BetTabKind.Overview,
    };

    /// <summary>
    /// This is a field-by-field copy. Reading ExpectedValue.Value is reached only for items that
    /// already passed the HasValidExpectedValue check in Aggregate. RecommendedStake and
    /// IsStakingLocked are left for ApplyRecommendedStake.
    /// </summary>
    private static EdgeBet Project(
        PredictionResult result, EdgeBetType betType, ExpectedValueItem item)
    {
        return new EdgeBet
        {
            RaceId = result.RaceId,
            RaceLabel = BuildRaceLabel(result),
            ModelName = result.ModelName,
            RaceNum = result.RaceNum,
            BetType = betType,
            BetTypeLabel = BetTypeLabel(betType),
            Combination = item.Combination,
            SortIndex = item.SortIndex,
            HorseNumbers = item.HorseNumbers,
            UsesWakuban = item.UsesWakuban,
            ExpectedValue = item.ExpectedValue.Value,
            Probability = item.Probability,
            Odds = item.Odds,
            OddsRaw = item.OddsRaw,
            IsOddsRange = item.IsOddsRange,
            OddsMax = item.OddsMax,
            OddsMaxRaw = item.OddsMaxRaw,
            Popularity = item.Popularity,
        };
    }

    /// <summary>
    /// 開催場 + R 番号に、レース名 (R 番号と同じか空なら条件名) を添えた表示名を作る。
    /// </summary>
    private static string BuildRaceLabel(PredictionResult result)
    {
        // RaceName is compared against this form. A race named only "5R" is treated as having no
        // real name.
        var rNumber = $"{result.RaceNum}R";
        var name = result.RaceName?.Trim() ?? string.Empty;
        string raceLabel;
        // For example, with RaceNum 5, RaceName "5R" and RaceConditionName " Cond ", the name is
        // ignored and the trimmed condition "Cond" is used.
        if (!string.IsNullOrEmpty(name) && name != rNumber)
        {
            raceLabel = name;
        }
        else if (!string.IsNullOrWhiteSpace(result.RaceConditionName))
        {
            raceLabel = result.RaceConditionName.Trim();
        }
        else
        {
            raceLabel = string.Empty;
        }

        // Trim removes the leading space when CourseName is null or empty, so " 5R" becomes "5R".
        var raceNumLabel = $"{result.CourseName} {result.RaceNum}R".Trim();
        // With course "A", the example above yields "A 5R Cond". With no name and no condition it
        // yields just "A 5R".
        return string.IsNullOrEmpty(raceLabel) ? raceNumLabel : $"{raceNumLabel} {raceLabel}";
    }

    private static void ApplyRecommendedStake(EdgeBet edge, decimal bankroll, int fractionPercent, bool isLocked)
    {
        edge.IsStakingLocked = isLocked;
        // A locked stake, or an edge with no odds, gets no recommendation.
        if (isLocked || edge.Odds is not { } odds)
        {
            edge.RecommendedStake = null;
            return;
        }

        // The percentage becomes a fraction, for example 25 becomes 0.25. A value of 0 is passed
        // through as a zero fraction.
        var fraction = (decimal)fractionPercent / 100m;
        var stake = KellyStakeCalculator.CalculateStake(bankroll, (decimal)edge.Probability, odds, fraction);
        // 推奨額が 0 以下の場合は推奨額なし (null) とする。
        edge.RecommendedStake = stake > 0m ? stake : null;
    }

    private static string BetTypeLabel(EdgeBetType betType)
    {
        var kind = ToBetTabKind(betType);
        // Bet types that map to Overview have no catalog entry to look up, so the enum name is
        // shown instead.
        return kind != BetTabKind.Overview ? BetTabCatalog.Get(kind).Label : betType.ToString();
    }
}
