using System;
using System.Globalization;
using System.Windows.Data;

namespace GalreMex.Converters;

/// <summary>
/// Boolean値をテキスト文字列に変換するコンバーター
/// </summary>
public class BoolToTextConverter : IValueConverter
{
    /// <summary>
    /// True時のテキスト
    /// </summary>
    public string TrueText { get; set; } = "True";

    /// <summary>
    /// False時のテキスト
    /// </summary>
    public string FalseText { get; set; } = "False";

    /// <summary>
    /// Boolean値をテキスト文字列に変換
    /// </summary>
    /// <param name="value">変換元の値</param>
    /// <param name="targetType">変換先の型</param>
    /// <param name="parameter">コンバーターパラメータ</param>
    /// <param name="culture">カルチャー情報</param>
    /// <returns>テキスト文字列</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both texts can be set from XAML, and the defaults are "True" and "False".
        if (value is bool boolValue)
        {
            return boolValue ? TrueText : FalseText;
        }
        // Null or non-bool input shows FalseText, so an unset binding reads as false rather than
        // blank.
        return FalseText;
    }

    /// <summary>
    /// テキスト文字列をBoolean値に逆変換（未実装）
    /// </summary>
    /// <param name="value">変換元の値</param>
    /// <param name="targetType">変換先の型</param>
    /// <param name="parameter">コンバーターパラメータ</param>
    /// <param name="culture">カルチャー情報</param>
    /// <returns>Boolean値</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Binding back from text is not supported, so this converter must be used one-way.
        throw new NotImplementedException();
    }
}
