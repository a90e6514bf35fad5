/*
 * Turns a bool into a SolidColorBrush using a "trueColor|falseColor" parameter. Any value other
 * than exactly true takes the second colour. A parameter that does not split into exactly two
 * parts leaves the target unchanged.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GalreMex.Converters;

/// <summary>
/// bool を色に変換する。パラメータは "true時の色|false時の色"（例: "#2196F3|#E0E0E0"）。
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var colors = (parameter as string ?? string.Empty).Split('|');
        if (colors.Length != 2)
        {
            return Binding.DoNothing;
        }
        // An unparsable colour part makes ColorConverter throw instead of falling back.
        var color = (Color)ColorConverter.ConvertFromString(value is true ? colors[0] : colors[1]);
        return new SolidColorBrush(color);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
