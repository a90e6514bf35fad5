/*
 * Names the ways to fill missing values and converts between a nullable strategy and the text
 * stored for it.
 */
using System;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 欠損値処理戦略
/// </summary>
public enum MissingValueStrategy
{
    /// <summary>平均値で補完</summary>
    Mean,

    /// <summary>最大値で補完</summary>
    Max,

    /// <summary>最小値で補完</summary>
    Min,

    /// <summary>欠損ビット追加（欠損フラグ列）</summary>
    MissingFlag,

    /// <summary>「欠損」カテゴリ</summary>
    Indicator,

    /// <summary>ゼロで補完</summary>
    Zero,
}

public static class MissingValueStrategyExtensions
{
    /// <summary>
    /// Null in, null out; otherwise the member name, e.g. Zero gives "Zero".
    /// </summary>
    public static string? ToConfigString(this MissingValueStrategy? strategy)
    {
        return strategy?.ToString();
    }

    public static MissingValueStrategy? ParseMissingValueStrategy(this string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Unknown text gives null rather than an exception.
        if (!Enum.TryParse(value, ignoreCase: true, out MissingValueStrategy strategy))
        {
            return null;
        }

        // TryParse also accepts numbers, so "2" parses to Min. Requiring the member name to match
        // the input, ignoring case, turns such input into null, while "mean" still gives Mean.
        return Enum.IsDefined(typeof(MissingValueStrategy), strategy) &&
            string.Equals(strategy.ToString(), value, StringComparison.OrdinalIgnoreCase)
                ? strategy
                : null;
    }
}
