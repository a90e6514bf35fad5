/*
 * Code-behind for the edge-bet grid window. It passes aggregation, voting setup and model choice
 * to its view model, and it turns mouse and keyboard input on the DataGrid into selection calls on
 * that view model. A plain click toggles one EdgeBet, and the returned value is kept in
 * _dragPaintValue so that a left-button drag applies it to each row entered. Shift-click and
 * Shift+arrow select a range from the anchor. A one-second timer started on Loaded re-checks
 * started states, and Closed cancels pending aggregation and detaches the handlers the constructor
 * attached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalreMex.Services.EdgeFinder.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Prediction;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using DataGrid = System.Windows.Controls.DataGrid;

namespace GalreMex.Views.Prediction;

public partial class EdgeFinderWindow : FluentWindow
{
    private readonly EdgeFinderWindowViewModel _viewModel;
    private readonly DispatcherTimer _deadlineTimer;
    /// <summary>
    /// True only while this class assigns SelectedItem itself. OnDataGridSelectionChanged then
    /// skips its anchor update, so clicks and arrow moves made from code do not reset the anchor.
    /// </summary>
    private bool _suppressAnchorSync;
    /// <summary>
    /// Value applied to rows entered during a left-button drag. Null means no drag is in progress.
    /// </summary>
    private bool? _dragPaintValue;

    public EdgeFinderWindow(EdgeFinderWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Handled on the window, so a release anywhere in the window ends drag painting, not only
        // a release over a row.
        PreviewMouseLeftButtonUp += OnWindowPreviewMouseLeftButtonUp;
        Deactivated += OnWindowDeactivated;
        Closed += OnWindowClosed;

        // 締切状態は時刻経過で変わるため1秒毎に再評価する。
        _deadlineTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _deadlineTimer.Tick += OnDeadlineTimerTick;
        // The timer starts on Loaded rather than here, and OnWindowLoaded detaches itself so the
        // timer starts only once.
        Loaded += OnWindowLoaded;
    }

    public Task AggregateAsync(IReadOnlyList<PredictionResult> results) => _viewModel.AggregateAsync(results);

    public void ConfigureVoting(Func<string, PredictionResult, DateTime?>? raceStartTimeProvider, string modelName)
        => _viewModel.ConfigureVoting(raceStartTimeProvider, modelName);

    /// <summary>エッジ購入計算の対象とする保存モデルを設定する。</summary>
    public void SetModel(SavedModelInfo model) => _viewModel.SetModel(model);
    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnWindowLoaded;
        _deadlineTimer.Start();
    }

    private void OnDeadlineTimerTick(object? sender, EventArgs e)
    {
        _viewModel.RefreshStartedStates();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Pending aggregation is cancelled first, then the timer is stopped and every handler
        // attached in the constructor is removed.
        _viewModel.CancelPendingAggregation();
        _deadlineTimer.Stop();
        _deadlineTimer.Tick -= OnDeadlineTimerTick;
        Loaded -= OnWindowLoaded;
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

        _viewModel.SetSelectionAnchor(dataGrid.SelectedItem as EdgeBet);
    }

    private void OnRowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.Item is not EdgeBet edge)
        {
            return;
        }

        // Shift-click selects from the anchor to this row and leaves _dragPaintValue as it is.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            _viewModel.SelectRangeTo(edge);
            SetCurrentRow(row, edge);
            return;
        }

        // Only the first click of a multi-click toggles. Without this check, the second click of a
        // double-click would toggle the row again.
        if (e.ClickCount != 1)
        {
            return;
        }

        // Whatever ToggleSelection returns becomes the value OnRowMouseEnter applies to each row
        // entered while the button stays down.
        _dragPaintValue = _viewModel.ToggleSelection(edge);
        SetCurrentRow(row, edge);
    }

    private void SetCurrentRow(DataGridRow row, EdgeBet edge)
    {
        if (ItemsControl.ItemsControlFromItemContainer(row) is not DataGrid dataGrid)
        {
            return;
        }

        // The flag is cleared in finally, so a throwing assignment cannot leave anchor syncing
        // switched off.
        _suppressAnchorSync = true;
        try
        {
            dataGrid.SelectedItem = edge;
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

        // If the release happened where the window-level handler did not see it, the next row
        // entered ends the drag instead of painting.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragPaintValue = null;
            return;
        }

        if (sender is DataGridRow row && row.Item is EdgeBet edge)
        {
            _viewModel.SetSelection(edge, _dragPaintValue.Value);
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

        // Modifiers must equal Control exactly, so Ctrl+Shift+A is left to the grid.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _viewModel.SetAllVisibleSelected(true);
            e.Handled = true;
            return;
        }

        // Space toggles the current row. If no EdgeBet is selected, the key stays unhandled.
        if (e.Key == Key.Space)
        {
            if (dataGrid.SelectedItem is EdgeBet current)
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

        EdgeBet? target = ResolveKeyboardTarget(dataGrid, e.Key);
        // At either end, or in an empty grid, the key is still marked handled, so the grid's own
        // navigation does not run.
        if (target is null)
        {
            e.Handled = true;
            return;
        }

        // Anchor syncing is suppressed here because the anchor is set explicitly below, or kept as
        // it is when Shift extends a range.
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

    private static EdgeBet? ResolveKeyboardTarget(DataGrid dataGrid, Key key)
    {
        var items = dataGrid.Items;
        if (items.Count == 0)
        {
            return null;
        }

        EdgeBet? current = dataGrid.SelectedItem as EdgeBet;
        int currentIndex = current is not null ? items.IndexOf(current) : -1;
        // With 5 rows and row 4 selected, Down gives 5, which fails the range check and returns
        // null. With nothing selected, Down picks row 0 and Up picks row 4.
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

        return items[targetIndex] as EdgeBet;
    }

    private void OnSelectAllVisibleClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            // Only IsChecked == true selects all visible rows. False or null clears them.
            _viewModel.SetAllVisibleSelected(checkBox.IsChecked == true);
        }
    }
}
