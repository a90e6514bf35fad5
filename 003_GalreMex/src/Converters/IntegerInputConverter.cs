/*
 * Parses loosely typed integer text for two-way bindings. Full-width characters are folded to
 * ASCII, commas are dropped, and values beyond the long range are clamped instead of rejected.
 * ConvertBack returns a long or a clamped int, or UnsetValue when parsing fails.
 * TryNormalizeDigits serves digit-only fields and returns the digits as text.
 */
using System.Text;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalreMex.Converters;

/// <summary>
/// 数値入力で使う整数値を、入力途中の文字列で確定しないよう保持する変換。
/// </summary>
public class IntegerInputConverter : IValueConverter
{
    /// <summary>
    /// 全角数字、全角記号、桁区切りを正規化してから整数値に変換する。範囲外の値は境界値に丸める。
    /// </summary>
    public static bool TryParse(string? text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Commas are removed wherever they appear, so "1,2,3" becomes 123.
        var normalized = ToHalfWidth(text).Replace(",", "").Trim();
        if (long.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out value))
        {
            return true;
        }

        // Reached only when long parsing fails. BigInteger tells an out-of-range number apart from
        // text that is not a number: "99999999999999999999" gives long.MaxValue, while "12a"
        // returns false.
        if (!System.Numerics.BigInteger.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out var bigValue))
        {
            return false;
        }

        value = bigValue.Sign >= 0 ? long.MaxValue : long.MinValue;
        return true;
    }

    /// <summary>
    /// 符号や小数点を許可しない桁数入力を、全角文字を半角にし桁区切りを除いて判定する。
    /// </summary>
    public static bool TryNormalizeDigits(string? text, out string digits)
    {
        digits = string.Empty;
        // Whitespace-only text passes this check but becomes empty after Trim and fails below.
        // Leading zeros are kept, so "００７" gives "007".
        if (string.IsNullOrEmpty(text)) return false;

        var normalized = ToHalfWidth(text).Replace(",", "").Trim();
        if (normalized.Length == 0) return false;
        foreach (var ch in normalized)
        {
            // ASCII数字に限定する。Unicode数字(例: ٠/௦)は除外。
            if (ch is < '0' or > '9') return false;
        }

        digits = normalized;
        return true;
    }

    /// <summary>
    /// 全角数字・全角記号・全角空白など UI 入力で紛れやすい文字を半角に折り畳む。
    /// </summary>
    internal static string ToHalfWidth(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Full-width digits map by their offset from '０', and every other character passes
            // through unchanged, so the output has the same length as the input.
            sb.Append(ch switch
            {
                '０' or '１' or '２' or '３' or '４' or '５' or '６' or '７' or '８' or '９'
                    => (char)('0' + (ch - '０')),
                '．' => '.',
                '，' => ',',
                '－' => '-',
                '＋' => '+',
                '　' => ' ',
                _ => ch
            });
        }
        return sb.ToString();
    }

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? string.Empty : System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!TryParse(value as string, out var number))
        {
            // 空欄・未入力時は Binding の Source を変更しない
            return DependencyProperty.UnsetValue;
        }

        var target = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Any target other than long, such as int or int?, takes the clamped int path below; for
        // example, 3000000000 becomes 2147483647.
        if (target == typeof(long)) return number;

        // int への変換は境界値でクランプして ConvertBack の例外を防止
        return (int)Math.Clamp(number, int.MinValue, int.MaxValue);
    }
}
