/*
 * Turns odds values into display text. When the decimal odds are missing, the raw internal code
 * picks a label through FormatSpecialValue. Range rows show either "low〜high" or "low〜label".
 */
namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// オッズの表示文字列化。
/// </summary>
public static class OddsDisplayFormat
{
    /// <summary>オッズ未登録の内部値</summary>
    private const int OddsNotRegistered = 2147483646;

    /// <summary>発売前取消の内部値</summary>
    private const int OddsPreSaleCanceled = 2147483645;

    /// <summary>発売後取消の内部値</summary>
    private const int OddsPostSaleCanceled = 2147483644;

    /// <summary>無投票の内部値</summary>
    private const int OddsNoVote = 2147483643;

    /// <summary>
    /// オッズを表示文字列に整形する。
    /// </summary>
    public static string Format(
        decimal? odds,
        int? oddsRaw,
        bool isOddsRange,
        decimal? oddsMax,
        int? oddsMaxRaw)
    {
        // Missing decimal odds always defer to the raw code, even on range rows.
        if (!odds.HasValue)
        {
            return FormatSpecialValue(oddsRaw);
        }

        // 上端値あり（下端と異なる）は "下端〜上端"、上端値なしは "下端〜上端の特殊値表示"
        if (isOddsRange && oddsMax.HasValue && oddsMax.Value != odds.Value)
        {
            // For example, 2.5 and 3.8 give "2.5〜3.8". An upper end equal to the lower end falls
            // through to the single-value form.
            return $"{odds.Value:F1}〜{oddsMax.Value:F1}";
        }

        if (isOddsRange && !oddsMax.HasValue)
        {
            // This covers a range row with an upper end that has no decimal value; its raw code
            // supplies the text after the tilde.
            return $"{odds.Value:F1}〜{FormatSpecialValue(oddsMaxRaw)}";
        }

        // One decimal place, so 5 becomes "5.0".
        return $"{odds.Value:F1}";
    }

    /// <summary>
    /// オッズ特殊値を表示文字列に整形する。
    /// </summary>
    public static string FormatSpecialValue(int? oddsRaw)
    {
        // Null and any unrecognised code both show "-". Both cancel codes share one label.
        if (!oddsRaw.HasValue)
        {
            return "-";
        }

        return oddsRaw.Value switch
        {
            OddsNotRegistered => "---",
            OddsPreSaleCanceled => "取消",
            OddsPostSaleCanceled => "取消",
            OddsNoVote => "無投票",
            _ => "-"
        };
    }
}
