using System.Globalization;

namespace Nordatra.WpfFoundation.Formatting;

/// <summary>賞金（JV-Link の百円単位）の表示。</summary>
public static class PrizeMoneyDisplay
{
    /// <summary>
    /// 百円単位の賞金を万円で「1,234.5万円」の形にする。まだ提供されていない（データ区分が賞金を含まない）なら「-」。
    /// 提供済みの 0 は「0万円」として示し、未提供と区別する。
    /// </summary>
    public static string Format(int amountInHundredsOfYen, bool isProvided)
        => isProvided
            ? (amountInHundredsOfYen / 100m).ToString("#,0.##", CultureInfo.InvariantCulture) + "万円"
            : "-";
}
