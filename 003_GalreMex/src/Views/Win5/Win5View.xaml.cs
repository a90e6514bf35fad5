/*
 * Code-behind for the WIN5 tab that turns UI events into calls on the Win5TabViewModel, reached
 * through a MainWindowViewModel DataContext. Loading and unloading report activation, the model
 * buttons run the shared picker and apply its result, row clicks toggle vote selection, and preset
 * buttons copy a numeric Tag into a setting. When the DataContext is not a MainWindowViewModel,
 * each handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Win5;

namespace GalreMex.Views.Win5;

/// <summary>
/// WIN5 タブのメインビュー
/// </summary>
public partial class Win5View : UserControl
{
    public Win5View()
    {
        InitializeComponent();

        // WPF can raise Loaded and Unloaded more than once, for example when the element leaves
        // the visual tree and comes back, so activation and deactivation can pair up repeatedly.
        Loaded += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.Win5TabViewModel.OnViewActivated();
            }
        };

        Unloaded += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.Win5TabViewModel.OnViewDeactivated();
            }
        };
    }

    /// <summary>
    /// モデル選択ボタンクリック時
    /// </summary>
    private void OnChangeModelRequested(object sender, RoutedEventArgs e)
    {
        var viewModel = (DataContext as MainWindowViewModel)?.Win5TabViewModel;
        if (viewModel == null) return;

        var selector = viewModel.ModelSelector;
        // The picker gets the tab's window factory, a request built by the view model, and a
        // callback that runs the refresh command.
        var picked = Shared.ModelPickerLauncher.Pick(
            this,
            viewModel.WindowFactory,
            viewModel.CreateModelPickerRequest(),
            () => viewModel.RefreshModelsCommand.Execute(null));
        var resolved = Shared.ModelPickerLauncher.ResolveApplicable(this, selector.SavedModels, picked);
        // A null result leaves the current selection unchanged.
        if (resolved != null)
        {
            selector.SelectedModel = resolved;
        }
    }

    /// <summary>
    /// 馬体重欠落緩和用モデル選択ボタンクリック時
    /// </summary>
    private void OnChangeNoHorseWeightModelRequested(object sender, RoutedEventArgs e)
    {
        var viewModel = (DataContext as MainWindowViewModel)?.Win5TabViewModel;
        if (viewModel == null) return;

        // Same flow as the main model button, but it uses the selector and picker request for the
        // model that handles a missing horse weight.
        var selector = viewModel.NoHorseWeightModelSelector;
        var picked = Shared.ModelPickerLauncher.Pick(
            this,
            viewModel.WindowFactory,
            viewModel.CreateNoHorseWeightPickerRequest(),
            () => viewModel.RefreshModelsCommand.Execute(null));
        var resolved = Shared.ModelPickerLauncher.ResolveApplicable(this, selector.SavedModels, picked);
        if (resolved != null)
        {
            selector.SelectedModel = resolved;
        }
    }

    /// <summary>
    /// 馬の行のクリックで WIN5 投票の選択をトグルする
    /// </summary>
    private void HorseRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not Win5HorseDisplayItem item)
        {
            return;
        }

        var viewModel = (DataContext as MainWindowViewModel)?.Win5TabViewModel;
        if (viewModel == null)
        {
            return;
        }

        if (viewModel.ToggleWin5VoteSelectionCommand.CanExecute(item))
        {
            viewModel.ToggleWin5VoteSelectionCommand.Execute(item);
        }

        // Marked handled whenever a row item and a view model exist, even if the command refused
        // the item, so the click stops bubbling here.
        e.Handled = true;
    }

    private void BudgetPreset_Click(object sender, RoutedEventArgs e)
    {
        // The preset value comes from the button's Tag string, e.g. Tag "1000" sets Budget to
        // 1000; a missing or non-integer Tag is ignored.
        if (sender is not Button btn || btn.Tag is not string tag || !int.TryParse(tag, out var value))
        {
            return;
        }

        var viewModel = (DataContext as MainWindowViewModel)?.Win5TabViewModel;
        if (viewModel is not null)
        {
            viewModel.Budget = value;
        }
    }

    private void TargetProbabilityPreset_Click(object sender, RoutedEventArgs e)
    {
        // Works like the budget presets but parses a float, e.g. Tag "10" sets
        // TargetProbabilityPercent to 10.
        if (sender is not Button btn || btn.Tag is not string tag || !float.TryParse(tag, out var value))
        {
            return;
        }

        var viewModel = (DataContext as MainWindowViewModel)?.Win5TabViewModel;
        if (viewModel is not null)
        {
            viewModel.TargetProbabilityPercent = value;
        }
    }
}
