/*
 * Code-behind for the training data view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace GalreMex.Views.TrainingData;

/// <summary>
/// TrainingDataView.xaml の相互作用ロジック
/// </summary>
public partial class TrainingDataView : UserControl
{
    public TrainingDataView()
    {
        InitializeComponent();
    }
}
