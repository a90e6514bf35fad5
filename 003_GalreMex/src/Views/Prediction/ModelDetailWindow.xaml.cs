/*
 * Shows the details of one saved model. Load passes the SavedModelInfo to the view model that the
 * constructor sets as the window's DataContext.
 */
using Wpf.Ui.Controls;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Prediction;

namespace GalreMex.Views.Prediction;

/// <summary>保存モデルの詳細表示ウィンドウ。</summary>
public partial class ModelDetailWindow : FluentWindow
{
    private readonly ModelDetailWindowViewModel _viewModel;

    public ModelDetailWindow(ModelDetailWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    /// <summary>表示対象の保存モデルを読み込む。</summary>
    public void Load(SavedModelInfo model) => _viewModel.Load(model);
}
