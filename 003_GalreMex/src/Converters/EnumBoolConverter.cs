/*
 * Maps an enum value to true when it equals the converter parameter, and maps true back to that
 * parameter.
 */
using System.Globalization;
using System.Windows.Data;

namespace GalreMex.Converters;

/// <summary>
/// 列挙値がパラメータと等しいかを bool に変換する（ラジオ・トグルボタン用）。
/// 戻しは true のときだけパラメータの値を返す。
/// </summary>
public class EnumBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not null && value.Equals(parameter);

    /// <summary>
    /// Unchecking returns DoNothing, so the source keeps the value that the newly checked button
    /// wrote.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? parameter : Binding.DoNothing;
}
