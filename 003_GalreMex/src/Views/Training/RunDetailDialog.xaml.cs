/*
 * Shows one training Run in a window, bound as its DataContext, with a button handler that closes
 * the window.
 */
using System.Windows;
using GalreMex.Services.Training.Runs;

namespace GalreMex.Views.Training
{
    /// <summary>
    /// RunDetailDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class RunDetailDialog : Wpf.Ui.Controls.FluentWindow
    {
        public RunDetailDialog(Run run)
        {
            InitializeComponent();
            this.DataContext = run;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
