/*
 * Formats dates as year/month/day without zero padding plus a one-character weekday, and also
 * accepts eight-digit strings that it parses first.
 */
using System.Globalization;

namespace GalreMex.Infrastructure;

/// <summary>
/// 日付を日本語表記にフォーマットするユーティリティ
/// </summary>
public static class JapaneseDateFormatter
{
    /// <summary>
    /// Indexed by the DayOfWeek value, which counts from Sunday as 0, so the array must start with
    /// Sunday.
    /// </summary>
    private static readonly string[] DayOfWeekNames = { "日", "月", "火", "水", "木", "金", "土" };

    /// <summary>
    /// 日付を日本語表記にフォーマットします
    /// 例: 2025/10/3(金)
    /// </summary>
    /// <param name="date">フォーマットする日付</param>
    /// <returns>フォーマットされた日付文字列</returns>
    public static string Format(DateTime date)
    {
        var dayOfWeek = DayOfWeekNames[(int)date.DayOfWeek];
        return $"{date:yyyy/M/d}({dayOfWeek})";
    }

    /// <summary>
    /// YYYYMMDD形式の文字列を日本語表記にフォーマットします
    /// 例: "20251003" -> "2025/10/3(金)"
    /// </summary>
    /// <param name="yyyyMMdd">YYYYMMDD形式の文字列</param>
    /// <returns>フォーマットされた日付文字列、パースに失敗した場合は元の文字列</returns>
    public static string FormatYyyyMMdd(string yyyyMMdd)
    {
        if (string.IsNullOrEmpty(yyyyMMdd))
            return yyyyMMdd ?? string.Empty;

        // For example "20240107" gives "2024/1/7(日)", while an impossible date such as "20250230"
        // fails the exact parse and is returned unchanged.
        if (yyyyMMdd.Length == 8 && DateTime.TryParseExact(yyyyMMdd, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return Format(date);
        }

        return yyyyMMdd;
    }
}
