/*
 * Help page code-behind that only loads its XAML and sets the non-null main window view model as
 * its data context.
 */
using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>
    /// ヘルプページ。
    /// </summary>
    public partial class HelpPage : Page
    {
        public HelpPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
