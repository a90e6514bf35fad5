/*
 * Shows one horse's details bound to its view model. Load hands kettoNum and bamei to the view
 * model's LoadHorseData.
 */
using Wpf.Ui.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.HorseDetail;

public partial class HorseDetailWindow : FluentWindow
{
    private readonly HorseDetailViewModel _viewModel;

    public HorseDetailWindow(HorseDetailViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    public void Load(string kettoNum, string bamei)
    {
        _viewModel.LoadHorseData(kettoNum, bamei);
    }
}
