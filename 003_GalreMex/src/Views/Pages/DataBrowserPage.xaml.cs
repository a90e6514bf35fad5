/*
 * Code-behind for the data browser page, which loads its XAML and binds to the main window view
 * model, throwing on null.
 */
using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>データブラウザページ。</summary>
    public partial class DataBrowserPage : Page
    {
        /// <inheritdoc/>
        public DataBrowserPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
