/*
 * Normalize and TryParse share ToHalfWidth, which maps full-width digits, the point, signs and the
 * space to ASCII one character at a time. Normalize then keeps only digits and one point. TryParse
 * passes the mapped text to decimal.TryParse with the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace Nordatra.WpfFoundation.Controls;

/// <summary>
/// 入力欄の数値テキストを扱う。全角の数字・記号も受け付け、文化圏に依らず「.」を小数点とする。
/// </summary>
public static class NumericText
{
    /// <summary>
    /// 全角を半角にし、数字と最初の小数点以外の文字を取り除く（数値以外の入力防止）。
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        var hasDecimalPoint = false;
        // Example: "１２．３.4a" maps to "12.3.4a" and comes out as "12.34". The second point is
        // dropped, so the digits after it join the fraction. Signs are removed as well.
        foreach (var c in ToHalfWidth(text))
        {
            if (char.IsAsciiDigit(c))
            {
                builder.Append(c);
            }
            else if (c == '.' && !hasDecimalPoint)
            {
                hasDecimalPoint = true;
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// 数値として読む。前後の空白は無視する。<paramref name="allowNegative"/> が false なら負の数は失敗にする。
    /// </summary>
    public static bool TryParse(string? text, bool allowNegative, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Thousands separators and exponents are not allowed, so "1,000" fails.
        var styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint;
        if (allowNegative)
        {
            styles |= NumberStyles.AllowLeadingSign;
        }

        // With allowNegative false, no sign is permitted, so both "-5" and "+5" fail.
        return decimal.TryParse(ToHalfWidth(text), styles, CultureInfo.InvariantCulture, out value);
    }

    private static string ToHalfWidth(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            builder.Append(c switch
            {
                >= '０' and <= '９' => (char)(c - '０' + '0'),
                '．' => '.',
                '－' or '−' or 'ー' => '-',
                '＋' => '+',
                '　' => ' ',
                _ => c,
            });
        }

        return builder.ToString();
    }
}
