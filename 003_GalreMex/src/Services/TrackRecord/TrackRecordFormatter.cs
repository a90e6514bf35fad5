/*
 * Renders one track-record entry as a single display line: return rate and hit rate as percentages
 * with one decimal place, followed by the strategy name, the date range, the race count and the
 * bet count.
 */
using System.Globalization;

namespace GalreMex.Services.TrackRecord;

/// <summary>
/// 実績エントリーの表示整形
/// </summary>
public static class TrackRecordFormatter
{
    /// <summary>
    /// 実績エントリーを1件表示用の文字列に変換する
    /// </summary>
    public static string FormatSummary(TrackRecordEntry entry)
    {
        var cultureInfo = CultureInfo.InvariantCulture;
        // Invariant culture keeps the "/" in the date pattern as a literal slash, so the current
        // culture's date separator has no effect. For example, ReturnRate 0.853 is multiplied to
        // 85.3 and shown as "85.3%".
        var (start, end) = ($"{entry.StartDate.ToString("yyyy/MM/dd", cultureInfo)}", $"{entry.EndDate.ToString("yyyy/MM/dd", cultureInfo)}");
        
        // 例: 回収率 100.0% ・ 的中率 50.0% (単勝, 2024/01/01〜2024/11/30, 120R 240点)
        return $"回収率 {(entry.ReturnRate * 100).ToString("F1", cultureInfo)}% ・ 的中率 {(entry.HitRate * 100.0).ToString("F1", cultureInfo)}%" +
            $" ({entry.StrategyDisplayName}, {start}〜{end}," +
            $" {entry.TotalRaces}R {entry.TotalBets}点)";
    }
}
