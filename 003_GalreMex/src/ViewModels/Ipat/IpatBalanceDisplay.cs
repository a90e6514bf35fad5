/*
 * Converts an IPAT balance query result into display strings, turning each missing value into a
 * dash.
 */
using Nordatra.Ipat;

namespace GalreMex.ViewModels.Ipat;

/// <summary>
/// IPAT残高照会結果を画面表示用（日本語ラベル付き文字列）に整えた値オブジェクト。<see cref="IpatBalanceResult"/>
/// から導出する。
/// </summary>
public sealed record IpatBalanceDisplay(
    string QueriedAtText,
    string LimitVoteAmountText,
    string LimitVoteCountText,
    string DailyVoteAmountText,
    string DailyRepaymentText,
    string TotalVoteAmountText,
    string TotalRepaymentText)
{
    /// <summary>
    /// <paramref name="result"/> を「金額は「{0:N0}円」、口数は「{0:N0}件」、無いものは
    /// 「—」、照会日時は「yyyy/MM/dd HH:mm:ss」」で整えた値から生成する。
    /// </summary>
    public static IpatBalanceDisplay From(IpatBalanceResult result)
    {
        var queriedAtText = result.QueriedAt.HasValue
            ? $"{result.QueriedAt.Value:yyyy/MM/dd HH:mm:ss}"
            : "—";

        // Amounts get no decimals and the current culture's digit grouping, so 1234567 becomes
        // "1,234,567円" in a culture that groups with commas.
        static string FormatYen(decimal? value) =>
            value.HasValue ? $"{value.Value:N0}円" : "—";

        // The count gets the 件 suffix instead of 円, so it is formatted here rather than with
        // FormatYen.
        var limitVoteCountText = result.LimitVoteCount.HasValue
            ? $"{result.LimitVoteCount.Value:N0}件"
            : "—";

        // All the arguments are strings and are matched by position, so swapping two of them still
        // compiles but shows a value under the wrong label.
        return new IpatBalanceDisplay(
            queriedAtText,
            FormatYen(result.LimitVoteAmount),
            limitVoteCountText,
            FormatYen(result.DailyVoteAmount),
            FormatYen(result.DailyRepayment),
            FormatYen(result.TotalVoteAmount),
            FormatYen(result.TotalRepayment));
    }
}
