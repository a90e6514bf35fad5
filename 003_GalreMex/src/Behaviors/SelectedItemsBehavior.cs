/*
 * Keeps the selection of a multi-select ListBox or DataGrid and a bound IList holding the same
 * items, in both directions. Assigning the attached Items property disposes the previous
 * per-control SelectionBinding and stores a new one in a private attached property. While the
 * control is loaded, that object listens to the control's SelectionChanged and, for observable
 * lists, to CollectionChanged through a weak event manager. It drops both handlers on unload. A
 * shared _updating flag stops each side's handler from reacting to edits the other side has just
 * made.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GalreMex.Behaviors;

/// <summary>
/// ListBoxまたはDataGridの複数選択状態を任意のIListへ双方向に同期する添付ビヘイビア。
/// </summary>
public static class SelectedItemsBehavior
{
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.RegisterAttached(
            "Items", typeof(IList), typeof(SelectedItemsBehavior),
            new PropertyMetadata(null, OnItemsChanged));

    /// <summary>
    /// Holds the current SelectionBinding for each control, so the next Items assignment can find
    /// and dispose it.
    /// </summary>
    private static readonly DependencyProperty BindingProperty =
        DependencyProperty.RegisterAttached(
            "Binding", typeof(SelectionBinding), typeof(SelectedItemsBehavior));

    public static IList? GetItems(DependencyObject element) =>
        (IList?)element.GetValue(ItemsProperty);

    public static void SetItems(DependencyObject element, IList? value) =>
        element.SetValue(ItemsProperty, value);

    private static void OnItemsChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not Selector selector) return;

        (element.GetValue(BindingProperty) as SelectionBinding)?.Dispose();
        // Any value that is not an IList, including null, leaves no binding, so clearing Items
        // stops the syncing.
        element.SetValue(
            BindingProperty,
            e.NewValue is IList items ? new SelectionBinding(selector, items) : null);
    }

    /// <summary>
    /// 選択状態と外部コレクションの重複を避けつつ同期する。
    /// </summary>
    private sealed class SelectionBinding : IDisposable
    {
        private readonly Selector _selector;
        private readonly IList _items;
        private bool _attached;
        private bool _updating;

        /// <summary>
        /// Any other Selector type throws NotSupportedException, which surfaces when Attach first
        /// reads this property inside CopyToControl.
        /// </summary>
        private IList Selected => _selector switch
        {
            ListBox listBox => listBox.SelectedItems,
            DataGrid datagrid => datagrid.SelectedItems,
            _ => throw new NotSupportedException("複数選択に対応していないコントロールです。")
        };

        public SelectionBinding(Selector selector, IList items)
        {
            _selector = selector;
            _items = items;
            selector.Loaded += OnLoaded;
            selector.Unloaded += OnUnloaded;
            // Attaching immediately covers controls that are already loaded, whose Loaded event
            // has already fired.
            if (selector.IsLoaded) Attach();
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => Attach();

        private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

        private void Attach()
        {
            // The flag keeps repeated Loaded events, or the constructor call followed by Loaded,
            // from subscribing twice.
            if (_attached) return;
            _attached = true;

            _selector.SelectionChanged += OnSelectionChanged;
            if (_items is INotifyCollectionChanged observable)
            {
                CollectionChangedEventManager.AddHandler(observable, OnItemsChanged);
            }

            CopyToControl();
        }

        private void Detach()
        {
            if (!_attached) return;

            _selector.SelectionChanged -= OnSelectionChanged;
            if (_items is INotifyCollectionChanged observable)
            {
                CollectionChangedEventManager.RemoveHandler(observable, OnItemsChanged);
            }
            _attached = false;
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_updating) CopyToControl();
        }

        /// <summary>
        /// Makes the control match the list in three passes over array snapshots, so the
        /// collections can be edited while iterating. Example: list {A, B, X}, control items {A, B,
        /// C}, selected {C}. Pass one removes X from the bound list, pass two deselects C, and pass
        /// three selects A and B. The bound list itself is edited whenever it holds items the
        /// control lacks.
        /// </summary>
        private void CopyToControl()
        {
            _updating = true;
            try
            {
                var selected = Selected;
                foreach (var item in _items.Cast<object>().ToArray())
                {
                    // コントロールの項目に存在しないものはバインド元から除く。
                    if (!_selector.Items.Contains(item))
                    {
                        _items.Remove(item);
                    }
                }

                foreach (var item in selected.Cast<object>().ToArray())
                {
                    if (!_items.Contains(item)) selected.Remove(item);
                }

                foreach (var item in _items.Cast<object>().ToArray())
                {
                    if (_selector.Items.Contains(item) && !selected.Contains(item))
                    {
                        selected.Add(item);
                    }
                }
            }
            finally
            {
                _updating = false;
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 子要素から伝播してきた選択変更は無視する
            if (_updating || !ReferenceEquals(e.OriginalSource, _selector)) return;

            // The flag stays set while the list is edited, so the resulting CollectionChanged does
            // not run CopyToControl back into the control.
            _updating = true;
            try
            {
                foreach (var item in e.RemovedItems)
                {
                    if (_items.Contains(item)) _items.Remove(item);
                }
                // The Contains checks keep the bound list free of duplicates.
                foreach (var item in e.AddedItems)
                {
                    if (!_items.Contains(item)) _items.Add(item);
                }
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Detaching and dropping the Loaded and Unloaded handlers means a replaced binding no
        /// longer reacts when the control loads again.
        /// </summary>
        public void Dispose()
        {
            Detach();
            _selector.Loaded -= OnLoaded;
            _selector.Unloaded -= OnUnloaded;
        }
    }
}
