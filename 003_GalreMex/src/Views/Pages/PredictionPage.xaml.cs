using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>
    /// 予測ページ。
    /// </summary>
    public partial class PredictionPage : Page
    {
        public PredictionPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            // A null view model throws rather than leaving the page unbound.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
