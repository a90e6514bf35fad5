/*
 * Wraps an inner ListBox as a reusable model list with bindable selection mode, items, selected
 * item, selected-items list and height. On first load with no sort, it orders items newest first
 * by CreatedAt. A selection-changed handler copies the inner list's removals and additions into
 * the host-supplied SelectedItems list, and the height is forwarded to the inner list.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace GalreMex.Views.Shared
{
    public partial class ModelListBox : UserControl
    {
        /// <summary>
        /// Uses the ListBox SelectionMode enum, not the DataGrid one.
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(SelectionMode),
                typeof(ModelListBox), new PropertyMetadata(SelectionMode.Single));

        /// <summary>
        /// Holds a list supplied by the host; this control only edits that list's contents and
        /// never assigns a new list.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(
                nameof(SelectedItems),
                typeof(IList),
                typeof(ModelListBox),
                new PropertyMetadata(propertyChangedCallback: null));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable),
                typeof(ModelListBox), new PropertyMetadata(null));

        /// <summary>
        /// Two-way by default, so the user's single selection flows back to a bound source without
        /// an explicit mode.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object),
                typeof(ModelListBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public SelectionMode SelectionMode
        {
            get => (SelectionMode)GetValue(SelectionModeProperty);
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
        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// NaN means automatic height; only values that change the property reach the inner list.
        /// </summary>
        public static readonly DependencyProperty GridHeightProperty =
            DependencyProperty.Register(nameof(GridHeight), typeof(double),
                typeof(ModelListBox),
                new PropertyMetadata(double.NaN, OnGridHeightChanged));

        public double GridHeight
        {
            get => (double)GetValue(GridHeightProperty);
            set => SetValue(GridHeightProperty, value);
        }

        public ModelListBox()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The empty check stops a repeated Loaded event from adding a second identical sort; a
            // ListBox has no headers, so no sort arrow is set.
            if (InnerListBox.Items.SortDescriptions.Count == 0)
                InnerListBox.Items.SortDescriptions.Add(new SortDescription("CreatedAt", ListSortDirection.Descending));
        }

        /// <summary>
        /// Hands the inner list's selection on to the host's SelectedItems list.
        /// </summary>
        private void OnInnerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no host list bound, selection changes are dropped.
            if (SelectedItems is not { } target)
                return;
            // Removals run before additions: moving the selection from A to B removes A and then
            // adds B, so a host list holding [A] ends as [B].
            foreach (var item in e.RemovedItems)
                target.Remove(item);
            foreach (var item in e.AddedItems)
                if (!target.Contains(item))
                    target.Add(item);
        }

        private static void OnGridHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ModelListBox grid
                && e.NewValue is double newHeight)
            {
                grid.InnerListBox.Height = newHeight;
            }
        }
    }
}
