/*
 * Formats a horse-weight change as short text, checking the first-run cases before the kind.
 */
using System;
using JvLinkWrapper.Models;

namespace Nordatra.WpfFoundation.Formatting;

/// <summary>馬体重の増減の表示。</summary>
public static class HorseWeightDisplay
{
    /// <summary>
    /// 増減を「+4」「-2」「0」の形にする。初出走は「初」、計量不能は「計不」、未発表は「-」。
    /// 符号は <paramref name="kind"/> に従う（<paramref name="diff"/> の符号は見ない）。
    /// </summary>
    public static string FormatDiff(WeightDiffKind kind, int? diff, bool isFirstRun)
    {
        if (isFirstRun || kind == WeightDiffKind.FirstRun)
        {
            return "初";
        }

        // Plus or Minus without a diff value falls through to "-"; Math.Abs makes a diff of -4
        // under Plus show as "+4".
        return kind switch
        {
            WeightDiffKind.Unmeasurable => "計不",
            WeightDiffKind.Zero => "0",
            WeightDiffKind.Plus when diff is { } d => $"+{Math.Abs(d)}",
            WeightDiffKind.Minus when diff is { } d => $"-{Math.Abs(d)}",
            _ => "-",
        };
    }
}
