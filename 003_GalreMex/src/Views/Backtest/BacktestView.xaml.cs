/*
 * Code-behind for the backtest tab that handles the model-change request. It reads the backtest
 * view model from the main window's data context and opens a saved-model picker through
 * ModelPickerLauncher. The picked model is written back to the model selector only after
 * ResolveApplicable accepts it.
 */
using System.Windows;
using System.Windows.Controls;
using GalreMex.ViewModels;
using GalreMex.Views.Shared;

namespace GalreMex.Views.Backtest;

/// <summary>
/// バックテストタブのコードビハインド
/// </summary>
public partial class BacktestView : UserControl
{
    public BacktestView()
    {
        InitializeComponent();
    }

    /// <summary>「変更」ボタン: 保存済みモデル一覧を出す。勝手に適用しない。</summary>
    /// <remarks>
    /// 検証対象のレースは過去のものなので、レース後の情報を使うモデルも選べる。
    /// </remarks>
    private void OnChangeModelRequested(object sender, RoutedEventArgs e)
    {
        var viewModel = (DataContext as MainWindowViewModel)?.BacktestTabViewModel;
        // Without a window factory no picker can be opened, so the handler does nothing.
        if (viewModel?.WindowFactory == null) return;

        var selector = viewModel.ModelSelector;

        // The picker gets the current list and selection, plus callbacks that reload the saved
        // models and run the tab's refresh command.
        var picked = ModelPickerLauncher.Pick(
            this,
            viewModel.WindowFactory,
            title: "バックテストのモデルを選択",
            description: "過去レースで成績を検証するモデルです。レース後の情報を使うモデルも検証には使えます。",
            models: selector.SavedModels,
            currentSelection: selector.SelectedModel,
            reloadModels: viewModel.GetAllSavedModels,
            refreshHost: () => viewModel.RefreshModelsCommand.Execute(null));

        // 適用できるモデルのときだけ選択に反映する
        var resolved = ModelPickerLauncher.ResolveApplicable(this, selector.SavedModels, picked);
        // A null resolution leaves the current selection unchanged.
        if (resolved != null)
        {
            selector.SelectedModel = resolved;
        }
    }
}
