/*
 * Maps a bound value to a WPF font weight, bolding only an actual true; converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalreMex.Converters;

/// <summary>
/// BoolをFontWeightに変換するコンバーター
/// </summary>
public class BoolToFontWeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null, a non-bool or a false value all fall through to Normal.
        if (value is bool b && b)
        {
            return FontWeights.Bold;
        }
        return FontWeights.Normal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
