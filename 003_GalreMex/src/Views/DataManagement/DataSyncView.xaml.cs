/*
 * Code-behind for the data sync view; it only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace GalreMex.Views.DataManagement;

/// <summary>
/// DataSyncView.xaml の相互作用ロジック
/// </summary>
public partial class DataSyncView : UserControl
{
    public DataSyncView()
    {
        InitializeComponent();
    }
}
