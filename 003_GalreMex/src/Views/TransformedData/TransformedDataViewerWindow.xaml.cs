/*
 * Shows transformed data. The window binds to an injected view model, passes a
 * TransformedDataResult to it through LoadData, and disposes the view model when it closes, so
 * that view model cannot be used again afterwards.
 */
using GalreMex.ViewModels.TransformedData;
using GalreMex.Services.Training.DataPreparation.Models;
using System.Windows;

namespace GalreMex.Views.TransformedData 
{
    public partial class TransformedDataViewerWindow : Wpf.Ui.Controls.FluentWindow 
    {
        private readonly TransformedDataViewerViewModel _viewModel;

        public TransformedDataViewerWindow(TransformedDataViewerViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            // 閉じたら ViewModel を破棄する
            Closed += (_, _) => _viewModel.Dispose();
        }

        public void LoadData(TransformedDataResult result)
        {
            _viewModel.LoadFromTransformedDataResult(result);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
