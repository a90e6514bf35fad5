using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>訓練データページ。</summary>
    public partial class TrainingDataPage : Page
    {
        /// <inheritdoc/>
        public TrainingDataPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            // A null view model throws here instead of leaving every binding empty.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
