/*
 * Code-behind for the backtest page that loads its XAML and uses the shared main window view model
 * as its data context.
 */
using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>バックテストページ。</summary>
    public partial class BacktestPage : Page
    {
        /// <inheritdoc/>
        public BacktestPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
