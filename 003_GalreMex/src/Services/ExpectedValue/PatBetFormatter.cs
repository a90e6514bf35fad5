/*
 * Builds a fixed-column text list of bets: a header with course and date fields between separator
 * lines, a blank line, one line per combination, then a separator and a total line. The
 * single-type overload wraps its items into one group and calls the group overload, which charges
 * one flat amount per item. The third overload carries its own amount for each combination. All
 * paths write lines through AppendBetLine, which prints the race number and bet type only on the
 * first line of each group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalreMex.Services.ExpectedValue.Models;

namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// AiBet.txt / Bet.txt フォーマット生成ヘルパー
/// </summary>
public static class PatBetFormatter
{
    /// <summary>
    /// This line is written above and below the header and again before the total.
    /// </summary>
    private const string Separator = " ====================================";

    /// <summary>
    /// AiBet.txt フォーマット文字列を生成（単一賭式）
    /// </summary>
    public static string Format(
        PatBetExportContext context,
        string betType,
        IEnumerable<ExpectedValueItem> items,
        int amount)
    {
        // Items are checked here because ToList would fail on null. Context is checked by the
        // overload this one delegates to. ToList reads the sequence once, so Count and indexing
        // work later.
        if (items == null) throw new ArgumentNullException(nameof(items));
        return Format(context, new[] { (betType, (IReadOnlyList<ExpectedValueItem>)items.ToList()) }, amount);
    }

    /// <summary>
    /// AiBet.txt フォーマット文字列を生成（複数組合せを一括）
    /// </summary>
    public static string Format(
        PatBetExportContext context,
        IReadOnlyList<(string betType, IReadOnlyList<ExpectedValueItem> items)> groups,
        int amount)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (groups == null) throw new ArgumentNullException(nameof(groups));

        var sb = new StringBuilder();

        AppendHeader(sb, context);
        sb.AppendLine();

        long totalAmount = 0;
        foreach (var (betType, items) in groups)
        {
            AppendBetItems(sb, context, betType, items, amount);
            // The cast makes the multiplication happen in long, so item count times amount is not
            // limited to the int range. An empty group adds 0 and writes no lines.
            totalAmount += (long)items.Count * amount;
        }

        AppendFooter(sb, totalAmount);

        return sb.ToString();
    }

    /// <summary>
    /// AiBet.txt フォーマット文字列を生成（複数組合せを一括・馬番列指定版）
    /// </summary>
    public static string Format(
        PatBetExportContext context,
        IReadOnlyList<(string betType, IReadOnlyList<(IReadOnlyList<int> horseNumbers, int amount)> items)> groups)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (groups == null) throw new ArgumentNullException(nameof(groups));

        var sb = new StringBuilder();

        AppendHeader(sb, context);
        sb.AppendLine();

        long totalAmount = 0;
        foreach (var (betType, items) in groups)
        {
            for (int i = 0; i < items.Count; i++)
            {
                AppendBetLine(sb, context, betType, items[i].horseNumbers, items[i].amount, isFirst: i == 0);
                // Each line adds its own amount, so the total is the sum of the per-line amounts
                // and not count × amount.
                totalAmount += items[i].amount;
            }
        }

        AppendFooter(sb, totalAmount);

        return sb.ToString();
    }

    private static void AppendHeader(StringBuilder sb, PatBetExportContext context)
    {
        sb.AppendLine(Separator);
        // Every numeric field is right-aligned to width 2, so a Year of 6 prints as " 6年"; larger
        // values widen the column. Year is already offset by PatBetExportContext.
        var dateLine = $"    {context.CourseName} {context.Year,2}年 {context.Month,2}月 {context.Day,2}日 {context.Kai,2}回 {context.Nichi,2}日";
        sb.AppendLine(dateLine);
        sb.AppendLine(Separator);
    }

    private static void AppendBetItems(StringBuilder sb, PatBetExportContext context, string betType, IReadOnlyList<ExpectedValueItem> items, int amount)
    {
        for (int i = 0; i < items.Count; i++)
        {
            AppendBetLine(sb, context, betType, items[i].HorseNumbers, amount, isFirst: i == 0);
        }
    }

    private static void AppendBetLine(StringBuilder sb, PatBetExportContext context, string betType, IReadOnlyList<int> horseNumbers, int amount, bool isFirst)
    {
        var comboStr = FormatCombination(horseNumbers.ToArray());
        string line;
        // isFirst is true only at index 0 of each group, so the race number and bet type appear
        // once per group.
        if (isFirst)
        {
            // Padding counts characters, not display width. RaceNum 3, "馬連", combination "03-07"
            // and amount 100 give " 3R  馬連     03-07       0.0     100".
            line = $" {context.RaceNum,2}R  {betType,-6} {comboStr,-10} {"0.0",4}    {amount,4}";
        }
        else
        {
            // Continuation lines replace the race and bet-type columns with a fixed run of spaces.
            line = $"               {comboStr,-10} {"0.0",4}    {amount,4}";
        }
        sb.AppendLine(line);
    }

    private static void AppendFooter(StringBuilder sb, long totalAmount)
    {
        sb.AppendLine(Separator);
        // The total is right-aligned to width 4, and wider sums extend the line.
        sb.AppendLine($"      合計                       {totalAmount,4}");
    }

    private static string FormatCombination(int[] horseNumbers)
    {
        if (horseNumbers == null || horseNumbers.Length == 0) return string.Empty;
        // Each number is zero-padded to two digits and joined with hyphens, so [3,7,14] becomes
        // "03-07-14". A null or empty array gives an empty string.
        return string.Join("-", horseNumbers.Select(n => n.ToString("D2")));
    }
}
