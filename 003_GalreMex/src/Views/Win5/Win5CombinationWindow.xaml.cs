/*
 * Binds the window to an injected view model; the caller constructs it and then calls Load, which
 * passes the optimization result, the Win5Info and the per-race ninki maps straight to the view
 * model's Initialize.
 */
using System.Collections.Generic;
using GalreMex.Services.Win5.Models;
using GalreMex.ViewModels.Win5;
using Wpf.Ui.Controls;

namespace GalreMex.Views.Win5;

public partial class Win5CombinationWindow : FluentWindow
{
    private readonly Win5CombinationWindowViewModel _viewModel;

    public Win5CombinationWindow(Win5CombinationWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    public void Load(
        Win5OptimizationResult result,
        Win5Info win5Info,
        IReadOnlyList<Dictionary<int, int>> ninkiPerRace)
    {
        _viewModel.Initialize(result, win5Info, ninkiPerRace);
    }
}
