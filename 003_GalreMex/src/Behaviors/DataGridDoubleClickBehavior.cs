/*
 * Lets XAML attach an ICommand to a DataGrid so that it runs on a double-click over a data row.
 * Setting the attached property subscribes one shared static handler to the grid's
 * MouseDoubleClick. That handler walks up the visual tree from the clicked element. It runs the
 * command with no parameter only when a DataGridRow ancestor exists and CanExecute returns true.
 * Setting the property on anything that is not a DataGrid has no effect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalreMex.Behaviors;

/// <summary>
/// DataGridの行ダブルクリックイベントにコマンドをバインドするビヘイビア。
/// </summary>
public static class DataGridDoubleClickBehavior
{
    /// <summary>
    /// 行ダブルクリック時に実行するコマンド。
    /// </summary>
    public static readonly DependencyProperty DoubleClickCommandProperty =
        DependencyProperty.RegisterAttached("DoubleClickCommand", typeof(ICommand), typeof(DataGridDoubleClickBehavior),
            new PropertyMetadata(null, OnDoubleClickCommandChanged));

    /// <summary>
    /// DoubleClickCommandプロパティの取得。
    /// </summary>
    public static ICommand GetDoubleClickCommand(DependencyObject obj) =>
        (ICommand)obj.GetValue(DoubleClickCommandProperty);

    /// <summary>
    /// DoubleClickCommandプロパティの設定。
    /// </summary>
    public static void SetDoubleClickCommand(DependencyObject obj, ICommand value) =>
        obj.SetValue(DoubleClickCommandProperty, value);

    private static void OnDoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid dataGrid) return;

        // Removing before adding keeps exactly one subscription when one command replaces another;
        // setting the command to null only unsubscribes.
        if (e.OldValue != null)
        {
            dataGrid.MouseDoubleClick -= OnDataGridMouseDoubleClick;
        }
        if (e.NewValue != null)
        {
            dataGrid.MouseDoubleClick += OnDataGridMouseDoubleClick;
        }
    }

    // OriginalSourceからVisualTreeHelperで親を辿って判定し、データ行以外（ヘッダー
    // クリックでのソート等）では発火しないようにする。
    private static void OnDataGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dataGrid) return;
        if (e.OriginalSource is not DependencyObject source) return;

        // Clicks on column headers or on empty grid space below the rows have no DataGridRow
        // ancestor, so they stop here.
        if (FindVisualParent<DataGridRow>(source) is null) return;

        var command = GetDoubleClickCommand(dataGrid);
        if (command?.CanExecute(null) == true)
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Starts at the parent of the given element and climbs until it meets a T; it returns null
    /// once it passes the tree root.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not T)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        return parent as T;
    }
}
