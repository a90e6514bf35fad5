/*
 * Shows a numeric amount as a comma-grouped whole number and parses edited text back into the
 * bound property's type.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Nordatra.WpfFoundation.Controls;

namespace Nordatra.WpfFoundation.Converters;

/// <summary>
/// 金額を 3 桁区切りの整数文字列（例: 100,000）で表示し、入力文字列（区切り・全角を含む）を金額に戻す。
/// 読めない入力は元の値を保つ。
/// </summary>
public sealed class PayoutAmountFormatConverter : IValueConverter
{
    /// <summary>
    /// The invariant "#,0" pattern rounds away fractions, so 1234567.6m shows as "1,234,568"; null
    /// or any other type shows as empty text.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            decimal d => d.ToString("#,0", CultureInfo.InvariantCulture),
            int i => i.ToString("#,0", CultureInfo.InvariantCulture),
            long l => l.ToString("#,0", CultureInfo.InvariantCulture),
            double x => x.ToString("#,0", CultureInfo.InvariantCulture),
            _ => string.Empty,
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // ASCII and full-width commas are removed first, so "100,000" is parsed as "100000"; a
        // non-string value becomes null.
        var text = (value as string)?.Replace(",", string.Empty).Replace("，", string.Empty);
        if (!NumericText.TryParse(text, allowNegative: false, out var amount))
        {
            // Binding.DoNothing leaves the source unchanged, so a typo does not wipe the amount.
            return Binding.DoNothing;
        }

        // Nullable targets use their underlying type; non-decimal targets are rounded half-to-even
        // first, so 2.5 becomes 2.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return type == typeof(decimal) ? amount : System.Convert.ChangeType(decimal.Round(amount), type, CultureInfo.InvariantCulture);
    }
}
