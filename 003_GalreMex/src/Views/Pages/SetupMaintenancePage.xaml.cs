using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>セットアップ(メンテナンス)ページ。</summary>
    public partial class SetupMaintenancePage : Page
    {
        /// <inheritdoc/>
        public SetupMaintenancePage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            // A null view model throws here instead of leaving every binding empty.
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
