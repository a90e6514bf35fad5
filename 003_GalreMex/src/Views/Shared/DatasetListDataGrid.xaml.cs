/*
 * Wraps an inner DataGrid as a reusable dataset list, exposing selection mode, items, selected
 * item(s), a double-click command and a height as dependency properties for hosts to bind. When
 * first loaded with no sort, it orders rows newest first by CreatedAt and marks that column's
 * header. Clicking a row's integrity-details element opens a modal details window owned by the
 * enclosing window, with the row's DatasetItem as its data.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using GalreMex.ViewModels;

namespace GalreMex.Views.Shared
{
    public partial class DatasetListDataGrid : UserControl
    {
        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(DataGridSelectionMode),
                typeof(DatasetListDataGrid), new PropertyMetadata(DataGridSelectionMode.Single));

        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(
                nameof(SelectedItems),
                typeof(IList),
                typeof(DatasetListDataGrid),
                new PropertyMetadata(propertyChangedCallback: null));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable),
                typeof(DatasetListDataGrid), new PropertyMetadata(null));

        /// <summary>
        /// Two-way by default, so a host binding without an explicit mode gets the user's selection
        /// written back to its source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object),
                typeof(DatasetListDataGrid), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DoubleClickCommandProperty =
            DependencyProperty.Register(nameof(DoubleClickCommand), typeof(ICommand),
                typeof(DatasetListDataGrid), new PropertyMetadata(null));

        public DataGridSelectionMode SelectionMode
        {
            get => (DataGridSelectionMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }
        public IList? SelectedItems
        {
            get => (IList?)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }
        public System.Collections.IEnumerable? ItemsSource
        {
            get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }
        public ICommand? DoubleClickCommand
        {
            get => (ICommand?)GetValue(DoubleClickCommandProperty);
            set => SetValue(DoubleClickCommandProperty, value);
        }

        /// <summary>
        /// NaN means automatic height in WPF; the change callback copies each new value onto the
        /// inner grid, so the default leaves the inner grid's own height untouched.
        /// </summary>
        public static readonly DependencyProperty GridHeightProperty =
            DependencyProperty.Register(nameof(GridHeight), typeof(double),
                typeof(DatasetListDataGrid),
                new PropertyMetadata(double.NaN, OnGridHeightChanged));

        public double GridHeight
        {
            get => (double)GetValue(GridHeightProperty);
            set => SetValue(GridHeightProperty, value);
        }

        public DatasetListDataGrid()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnIntegrityDetailsClick(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the row's item; clicks from elements not bound
            // to a DatasetItem are ignored and left unhandled.
            if (sender is not FrameworkElement element
                || element.DataContext is not DatasetItem item)
            {
                return;
            }

            var dialog = new DatasetIntegrityDetailsWindow(item);
            // Owner ties the modal window to the window that contains this control, so it stays
            // above that window.
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
            // The click is marked handled only after the dialog closes, which stops it from
            // bubbling on to ancestors.
            e.Handled = true;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the empty check
            // keeps the sort from being added twice and keeps any sort the user chose by clicking
            // a header.
            if (InnerDataGrid.Items.SortDescriptions.Count == 0)
            {
                InnerDataGrid.Items.SortDescriptions.Add(new SortDescription("CreatedAt", ListSortDirection.Descending));

                // ヘッダーに矢印が出るよう、対応する DataGridColumn にも並び順を設定する
                foreach (var col in InnerDataGrid.Columns)
                {
                    // Only the first column whose SortMemberPath is CreatedAt gets the arrow; if
                    // none matches, rows are still sorted but no header shows it.
                    if (col.SortMemberPath == "CreatedAt")
                    {
                        col.SortDirection = ListSortDirection.Descending;
                        break;
                    }
                }
            }
        }

        private static void OnGridHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DatasetListDataGrid grid
                && e.NewValue is double newHeight)
            {
                grid.InnerDataGrid.Height = newHeight;
            }
        }
    }
}
