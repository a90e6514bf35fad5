/*
 * Maps the values 1, 2 and 3 to fixed, frozen brushes and leaves every other value to the brush
 * the binding already has. The conversion is one-way: ConvertBack never writes a value back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Nordatra.WpfFoundation.Converters;

/// <summary>
/// 人気順（1 始まりの整数）を文字色に変える。1 番人気は赤、2 番人気は青、3 番人気は緑、それ以外は既定の色（変えない）。
/// </summary>
public sealed class HorsePopularityToColorConverter : IValueConverter
{
    private static readonly Brush First = Freeze(new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)));
    private static readonly Brush Second = Freeze(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)));
    private static readonly Brush Third = Freeze(new SolidColorBrush(Color.FromRgb(0x43, 0xA0, 0x47)));

    /// <summary>
    /// The patterns match only a boxed int. A long, a double or the string "1" falls through to
    /// DoNothing.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            1 => First,
            2 => Second,
            3 => Third,
            // Binding.DoNothing keeps the brush the style gives, so other ranks follow the theme.
            _ => Binding.DoNothing,
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// A frozen brush is read-only, so these static instances can be shared by every binding and
    /// across threads.
    /// </summary>
    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
