/*
 * Code-behind for the data download and update page that loads its XAML and takes the shared main
 * window view model as data context.
 */
using System.Windows.Controls;
using GalreMex.ViewModels;

namespace GalreMex.Views.Pages
{
    /// <summary>JRA-VANデータのダウンロード・更新処理を行うページ。</summary>
    public partial class DataSyncPage : Page
    {
        /// <inheritdoc/>
        public DataSyncPage(MainWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        }
    }
}
