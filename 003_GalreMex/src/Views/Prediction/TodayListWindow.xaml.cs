/*
 * Code-behind for a window that lists today's fetched data in a DataGrid bound to its view model.
 * The grid's Sorting event is taken over: for columns with a sort member path and a list-backed
 * view, the handler flips the direction, leaves the arrow on that column only, and sorts the view
 * with a TodayListItemComparer keyed on that path.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.Views.Prediction
{
    /// <summary>
    /// 本日のデータ取得一覧を表示するウィンドウ
    /// ViewModelが提供する一覧を、ソート可能なDataGridとして描画します。
    /// </summary>
    public partial class TodayListWindow : Wpf.Ui.Controls.FluentWindow
    {
        public TodayListWindow(TodayListWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// DataGridでのカラムソートを処理します。イベント横取り型で実装し、ListCollectionView.CustomSortを直接設定します。
        /// </summary>
        private void OnDataGridSorting(object sender, DataGridSortingEventArgs e)
        {
            // The cast assumes the handler is attached to a DataGrid's Sorting event.
            DataGrid grid = (DataGrid)sender;
            DataGridColumn column = e.Column;

            // ソートキーは列の SortMemberPath から取得。
            // SortMemberPath が空の場合はデフォルトソートに任せる。
            string sortKey = column.SortMemberPath;
            if (string.IsNullOrEmpty(sortKey))
            {
                return;
            }

            // If the items source does not yield a ListCollectionView, the method returns before
            // setting Handled, so the grid's built-in sorting still runs.
            ListCollectionView? view = CollectionViewSource.GetDefaultView(grid.ItemsSource) as ListCollectionView;
            if (view == null)
            {
                return;
            }

            // デフォルトのソートハンドラを抑止し、独自コンパレータで処理する。
            e.Handled = true;

            // トグル: 現在の列が Ascending なら Descending、それ以外は Ascending。
            ListSortDirection newDirection = column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // 他の列のソート状態をクリアして、この列のみ表示させる
            foreach (DataGridColumn col in grid.Columns)
            {
                // Clearing every column first means only one column shows a sort arrow at a time.
                col.SortDirection = null;
            }
            column.SortDirection = newDirection;

            // カスタムソートを設定
            view.CustomSort = new TodayListItemComparer(sortKey, newDirection);
        }
    }
}
