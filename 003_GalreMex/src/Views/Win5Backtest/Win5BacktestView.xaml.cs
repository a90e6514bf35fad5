/*
 * Backtest tab code-behind whose one handler opens the shared model picker with fixed title and
 * description text, the selector's saved models and current selection, and callbacks that list all
 * saved models and refresh. It then applies the resolved choice.
 */
using System.Windows;
using System.Windows.Controls;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Win5Backtest;
using GalreMex.Views.Shared;

namespace GalreMex.Views.Win5Backtest;

public partial class Win5BacktestView : UserControl
{
    public Win5BacktestView()
    {
        InitializeComponent();
    }

    private void OnChangeModelRequested(object sender, RoutedEventArgs e)
    {
        var tab = (DataContext as MainWindowViewModel)?.Win5BacktestTabViewModel;
        // Without a window factory no dialog can be opened, so the click is ignored.
        if (tab?.WindowFactory == null) return;

        var selector = tab.ModelSelector;
        var picked = ModelPickerLauncher.Pick(
            this,
            tab.WindowFactory,
            "WIN5 バックテストのモデルを選択",
            "過去の WIN5 開催で成績を検証するモデルです。",
            selector.SavedModels,
            selector.SelectedModel,
            () => tab.GetAllSavedModels(),
            () => tab.RefreshModelsCommand.Execute(null));
        var resolved = ModelPickerLauncher.ResolveApplicable(this, selector.SavedModels, picked);
        if (resolved != null) selector.SelectedModel = resolved;
    }
}
