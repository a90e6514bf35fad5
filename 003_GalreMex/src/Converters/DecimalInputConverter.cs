/*
 * Converts text typed into a numeric box to decimal, double or float, and converts values back to
 * text with invariant formatting. Text that fails to parse yields UnsetValue, so the bound source
 * keeps its last value while input is incomplete.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalreMex.Converters;

/// <summary>
/// 数値入力で使う小数値を、入力途中の文字列で確定しないよう保持する変換。
/// </summary>
public class DecimalInputConverter : IValueConverter
{
    /// <summary>
    /// 全角数字、全角記号、符号付きの入力を正規化してから小数値に変換する。
    /// </summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var normalized = IntegerInputConverter.ToHalfWidth(text).Trim();
        // Only a leading sign and a decimal point are allowed. After width folding, "－１２．５" parses
        // to -12.5, while "1,000" and "1e3" fail.
        return decimal.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!TryParse(value as string, out var number))
        {
            return DependencyProperty.UnsetValue;
        }

        // Any target other than decimal or double, nullable or not, receives a float.
        var target = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return target == typeof(decimal)
            ? number
            : target == typeof(double)
                ? (double)number
                : (object)(float)number;
    }
}
