/*
 * Opens a window bound to one DatasetItem to show its integrity details, with a button handler
 * that closes it.
 */
using System.Windows;
using GalreMex.ViewModels;

namespace GalreMex.Views.Shared
{
    public partial class DatasetIntegrityDetailsWindow : Wpf.Ui.Controls.FluentWindow
    {
        public DatasetIntegrityDetailsWindow(DatasetItem item)
        {
            InitializeComponent();
            DataContext = item;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
