/*
 * Code-behind for the expected-value grid window. It handles input the same way as the edge window
 * but works on ExpectedValueItem rows and has no deadline timer. CalculateAsync hands the race id
 * and course name to the view model as export context and then starts the calculation. A plain
 * click toggles one item and starts drag painting through _dragPaintValue. Shift-click and
 * Shift+arrow select a range from the anchor. Closing cancels any pending calculation and detaches
 * the handlers the constructor attached.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels.Prediction;
using Wpf.Ui.Controls;
using DataGrid = System.Windows.Controls.DataGrid;

namespace GalreMex.Views.Prediction;

public partial class ExpectedValueWindow : FluentWindow
{
    private readonly ExpectedValueWindowViewModel _viewModel;
    /// <summary>
    /// Set while code assigns SelectedItem, so that OnDataGridSelectionChanged leaves the anchor
    /// alone.
    /// </summary>
    private bool _suppressAnchorSync;
    /// <summary>
    /// Value painted onto rows entered while the left button is held. Null means no drag is in
    /// progress.
    /// </summary>
    private bool? _dragPaintValue;

    public ExpectedValueWindow(ExpectedValueWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        PreviewMouseLeftButtonUp += OnWindowPreviewMouseLeftButtonUp;
        Deactivated += OnWindowDeactivated;
        Closed += OnWindowClosed;
    }

    public Task CalculateAsync(
        string raceId,
        string raceSummary,
        List<HorsePrediction> predictions,
        string courseName,
        Func<DateTime?>? raceStartTimeProvider = null,
        string? modelName = null)
    {
        // Export context is set before the calculation starts.
        _viewModel.SetExportContext(raceId, courseName);
        return _viewModel.CalculateAsync(raceId, raceSummary, predictions, raceStartTimeProvider, modelName);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _viewModel.CancelPendingCalculation();
        PreviewMouseLeftButtonUp -= OnWindowPreviewMouseLeftButtonUp;
        Deactivated -= OnWindowDeactivated;
        Closed -= OnWindowClosed;
    }

    private void OnDataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressAnchorSync)
        {
            return;
        }

        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        _viewModel.SetSelectionAnchor(dataGrid.SelectedItem as ExpectedValueItem);
    }

    private void OnRowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.Item is not ExpectedValueItem item)
        {
            return;
        }

        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            _viewModel.SelectRangeTo(item);
            // The range is already selected, so keepAnchor suppresses the SelectionChanged anchor
            // update that moving the current row would otherwise cause.
            SetCurrentRow(row, item, keepAnchor: true);
            return;
        }

        if (e.ClickCount != 1)
        {
            return;
        }

        _dragPaintValue = _viewModel.ToggleSelection(item);
        // Both callers pass true, so a plain click also moves the current row without resetting
        // the anchor.
        SetCurrentRow(row, item, keepAnchor: true);
    }

    private void SetCurrentRow(DataGridRow row, ExpectedValueItem item, bool keepAnchor)
    {
        if (ItemsControl.ItemsControlFromItemContainer(row) is not DataGrid dataGrid)
        {
            return;
        }

        // With keepAnchor false, the assignment below would let OnDataGridSelectionChanged make
        // this item the anchor.
        _suppressAnchorSync = keepAnchor;
        try
        {
            dataGrid.SelectedItem = item;
        }
        finally
        {
            _suppressAnchorSync = false;
        }
    }

    private void OnRowMouseEnter(object sender, MouseEventArgs e)
    {
        if (_dragPaintValue is null)
        {
            return;
        }

        // A release the window did not report ends the drag on the next row entered, and that row
        // is not painted.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragPaintValue = null;
            return;
        }

        if (sender is DataGridRow row && row.Item is ExpectedValueItem item)
        {
            _viewModel.SetSelection(item, _dragPaintValue.Value);
        }
    }

    private void OnWindowPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragPaintValue = null;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        _dragPaintValue = null;
    }

    private void OnDataGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        bool extendSelection = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        // Only an exact Control modifier selects all visible rows. Ctrl+Shift+A falls through
        // unhandled.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _viewModel.SetAllVisibleSelected(true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space)
        {
            if (dataGrid.SelectedItem is ExpectedValueItem current)
            {
                _viewModel.ToggleSelection(current);
                e.Handled = true;
            }

            return;
        }

        bool isNavigationKey = e.Key is Key.Up or Key.Down or Key.Home or Key.End;
        if (!isNavigationKey)
        {
            return;
        }

        ExpectedValueItem? target = ResolveKeyboardTarget(dataGrid, e.Key);
        // No move is possible past the first or last row or in an empty grid. The key is still
        // swallowed so the grid does not act on it.
        if (target is null)
        {
            e.Handled = true;
            return;
        }

        // The anchor is set or kept explicitly after this block, not by SelectionChanged.
        _suppressAnchorSync = true;
        try
        {
            dataGrid.SelectedItem = target;
            dataGrid.ScrollIntoView(target);
        }
        finally
        {
            _suppressAnchorSync = false;
        }

        if (extendSelection)
        {
            _viewModel.SelectRangeTo(target);
        }
        else
        {
            _viewModel.SetSelectionAnchor(target);
        }

        e.Handled = true;
    }

    private static ExpectedValueItem? ResolveKeyboardTarget(DataGrid dataGrid, Key key)
    {
        var items = dataGrid.Items;
        if (items.Count == 0)
        {
            return null;
        }

        ExpectedValueItem? current = dataGrid.SelectedItem as ExpectedValueItem;
        int currentIndex = current is not null ? items.IndexOf(current) : -1;
        // Home and End jump to 0 and Count - 1. For example, with 3 rows and row 0 selected, Up
        // gives -1 and returns null, and with no selection Up goes to row 2.
        int targetIndex = key switch
        {
            Key.Home => 0,
            Key.End => items.Count - 1,
            Key.Down => currentIndex < 0 ? 0 : currentIndex + 1,
            Key.Up => currentIndex < 0 ? items.Count - 1 : currentIndex - 1,
            _ => -1
        };

        if (targetIndex < 0 || targetIndex >= items.Count)
        {
            return null;
        }

        return items[targetIndex] as ExpectedValueItem;
    }

    private void OnSelectAllVisibleClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            // A null IsChecked counts as unchecked and clears every visible selection.
            _viewModel.SetAllVisibleSelected(checkBox.IsChecked == true);
        }
    }
}
