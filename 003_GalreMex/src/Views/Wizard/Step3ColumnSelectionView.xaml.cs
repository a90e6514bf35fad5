using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalreMex.Services;
using GalreMex.ViewModels.Wizard;

namespace GalreMex.Views.Wizard;

/// <summary>
/// Step 3: カラム選択・特徴量定義画面
/// </summary>
public partial class Step3ColumnSelectionView : UserControl
{
    public Step3ColumnSelectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 自動生成される列のスタイルを、ColumnStyleInfo に基づいて設定
    /// </summary>
    private void SampleDataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (DataContext is not Step3ColumnSelectionViewModel vm) return;
        
        // ヘッダー名は先頭の ID_ を除去して表示する
        var columnName = e.Column.Header?.ToString() ?? string.Empty;
        // The role is looked up with the raw header, before the prefix is stripped, so the lookup
        // sees a name such as ID_x rather than x.
        var role = vm.GetColumnRole(columnName);
        var styleInfo = vm.GetStyleInfo(role);

        var displayName = columnName.StartsWith("ID_") ? columnName.Substring(3) : columnName;
        e.Column.Header = displayName;
        
        // 役割に応じたスタイルを適用
        var headerStyle = new System.Windows.Style(typeof(DataGridColumnHeader), TryFindResource("NordatraDataGridColumnHeaderStyle") as System.Windows.Style);
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 6, 6, 4)));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, ParseBrush(styleInfo.HeaderBackground)));
            
        var cellStyle = new System.Windows.Style(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
        cellStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
        cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, ParseBrush(styleInfo.CellBackground)));
            
        e.Column.HeaderStyle = headerStyle;
        e.Column.CellStyle = cellStyle;
    }

    private static SolidColorBrush ParseBrush(string hexColor)
    {
        // ColorConverter accepts strings such as #RRGGBB and throws on text it cannot parse.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
    }
}
