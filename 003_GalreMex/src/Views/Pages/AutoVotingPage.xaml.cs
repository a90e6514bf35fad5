/*
 * Code-behind for the auto-voting page that loads its XAML and binds it to the shared main window
 * view model, rejecting null.
 */
using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>
    /// 本日の予想 (AutoVoting) ページ。
    /// </summary>
    public partial class AutoVotingPage : Page
    {
        public AutoVotingPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
