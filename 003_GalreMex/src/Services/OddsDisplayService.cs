/*
 * Turns raw odds into display text, where a raw value is ten times the shown odds; the range and
 * string forms build on the same rules.
 */
namespace GalreMex.Services;

/// <summary>
/// O1オッズ値の表示整形（Legacy Program.FormatOddsの移植）
/// </summary>
public class OddsDisplayService : IOddsDisplayService
{
    public string FormatOdds(int? oddsRaw)
    {
        if (oddsRaw == null) return "-";

        int odds = oddsRaw.Value;
        // These fixed values map straight to text; any other value is divided by ten, so 123
        // becomes "12.3".
        if (odds == 2147483646) return "-";
        if (odds == 2147483645) return "取消";
        if (odds == 2147483644) return "取消";
        if (odds == 2147483643) return "0.0";
        return (odds / 10.0).ToString("F1");
    }

    public string FormatFukushoOdds(int? minOddsRaw, int? maxOddsRaw)
    {
        string minOdds = FormatOdds(minOddsRaw);
        string maxOdds = FormatOdds(maxOddsRaw);

        if (minOdds == "-" && maxOdds == "-") return "-";
        // Equal ends collapse to one value; 15 and 32 give "1.5〜3.2", and a missing end shows as
        // "-" on its side, e.g. "-〜3.2".
        if (minOdds == maxOdds) return minOdds;
        return $"{minOdds}〜{maxOdds}";
    }

    public string FormatOddsFromString(string? oddsStr)
    {
        if (string.IsNullOrEmpty(oddsStr) || oddsStr.Trim() == "") return "-";

        // 文字列パターンをチェック
        if (oddsStr.Contains("-")) return "取消";
        if (oddsStr.Contains("*")) return "取消";

        // 数値をパース
        if (int.TryParse(oddsStr.Trim(), out int oddsInt))
        {
            if (oddsInt == 0) return "0.0";
            return (oddsInt / 10.0).ToString("F1");
        }

        return "-";
    }
}
