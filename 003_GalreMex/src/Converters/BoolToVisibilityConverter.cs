/*
 * Converts between bool and WPF Visibility in both directions: true shows an element, and anything
 * else collapses it instead of hiding it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalreMex.Converters;

/// <summary>
/// BoolをVisibilityに変換するコンバーター
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both Hidden and Collapsed convert back to false, so a round trip keeps its value only
        // for Visible and Collapsed.
        if (value is Visibility visibility)
        {
            return visibility == Visibility.Visible;
        }
        return false;
    }
}
