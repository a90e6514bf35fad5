/*
 * Gives each predicted race a heat level from 0 to 3 by comparing one per-mode metric against the
 * 25th, 50th and 75th percentiles of that metric across the predicted races that have a value. It
 * also supplies the legend labels for each mode. AssignHeatLevels picks the metric and its
 * direction. Assign filters and sorts the values, gets the three cut points from GetPercentile,
 * and writes HeatLevel on each race it keeps.
 */
using Nordatra.WpfFoundation.ViewModels;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.ViewModels.Prediction.Components;

internal static class HeatLevelAssigner
{
    // キーが欠けても有効頭数（予測自信度）の凡例へフォールバックする。
    private static readonly IReadOnlyDictionary<HeatmapMode, HeatmapLegendText> LegendTexts =
        new Dictionary<HeatmapMode, HeatmapLegendText>
        {
            [HeatmapMode.EffectiveNumber] = new(
                "予測自信度:", "混戦", "上位拮抗", "少数精鋭", "1頭突出"),
            [HeatmapMode.KLDivergence] = new(
                "市場乖離度:", "市場追従", "やや乖離", "乖離あり", "独自見解"),
            [HeatmapMode.MaxExpectedValue] = new(
                "最大期待値:", "低", "中", "高", "最高"),
        };

    private static readonly HeatmapLegendText DefaultLegendText =
        LegendTexts[HeatmapMode.EffectiveNumber];

    /// <summary>
    /// Any mode missing from the table gets the effective-number legend.
    /// </summary>
    public static HeatmapLegendText GetLegendText(HeatmapMode mode)
        => LegendTexts.TryGetValue(mode, out var text) ? text : DefaultLegendText;

    public static void AssignHeatLevels(IEnumerable<RaceListItem> races, HeatmapMode mode)
    {
        // A mode not listed here leaves every HeatLevel unchanged.
        switch (mode)
        {
            case HeatmapMode.EffectiveNumber:
                Assign(races, r => r.EffectiveNumberOfHorses, inverted: true);
                break;
            case HeatmapMode.KLDivergence:
                Assign(races, r => r.KlDivergence, inverted: false);
                break;
            case HeatmapMode.MaxExpectedValue:
                Assign(races, r => r.MaxExpectedValue, inverted: false);
                break;
        }
    }

    private static void Assign(IEnumerable<RaceListItem> races, Func<RaceListItem, double?> selector, bool inverted)
    {
        // Races that are unpredicted or have no value keep whatever HeatLevel they already had.
        var predicted = races.Where(r => r.IsPredicted && selector(r).HasValue).ToList();
        if (predicted.Count == 0) return;

        // The values are sorted ascending because GetPercentile indexes by rank and needs sorted
        // input.
        var values = predicted.Select(r => selector(r)!.Value).OrderBy(v => v).ToList();

        // 四分位点を Excel PERCENTILE.INC と同じ線形補間で算出
        double p25 = GetPercentile(values, 25);
        double p50 = GetPercentile(values, 50);
        double p75 = GetPercentile(values, 75);

        foreach (var race in predicted)
        {
            double value = selector(race)!.Value;

            int level;
            // When inverted, a smaller value gets a warmer level. A value exactly on a cut point
            // falls into the warmer band in both directions. For example, with values [1,2,3,4]
            // the cut points are 1.75, 2.5 and 3.25. So in inverted mode 1 becomes level 3 and 4
            // becomes level 0.
            if (inverted)
            {
                // 有効頭数: 小さいほど暖色
                if (value <= p25) level = 3;        // 1頭突出
                else if (value <= p50) level = 2;   // 少数精鋭
                else if (value <= p75) level = 1;   // 上位拮抗
                else level = 0;                      // 混戦
            }
            else
            {
                // 発散度・期待値: 大きいほど暖色
                if (value >= p75) level = 3;         // 独自見解 / 最高
                else if (value >= p50) level = 2;    // 乖離あり / 高
                else if (value >= p25) level = 1;    // やや乖離 / 中
                else level = 0;                      // 市場追従 / 低
            }

            race.HeatLevel = level;
        }
    }

    private static double GetPercentile(List<double> sorted, double percentile)
    {
        // With a single value, all three cut points equal that value. Every race then gets level
        // 3.
        if (sorted.Count == 1) return sorted[0];

        // The rank is measured over positions 0 to Count-1. For [1,2,3,4] at the 25th percentile,
        // rank = 0.75, lower = 0, upper = 1, so the result is 1 + 0.75 × (2 − 1) = 1.75.
        double rank = (percentile / 100.0) * (sorted.Count - 1);
        int lower = (int)Math.Floor(rank);
        int upper = (int)Math.Ceiling(rank);

        if (lower == upper) return sorted[lower];

        double frac = rank - lower;
        return sorted[lower] + frac * (sorted[upper] - sorted[lower]);
    }
}
