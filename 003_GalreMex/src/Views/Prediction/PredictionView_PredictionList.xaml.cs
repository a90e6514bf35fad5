/*
 * The code-behind only loads the XAML and sets no DataContext, so the control inherits its
 * parent's.
 */
using System.Windows.Controls;

namespace GalreMex.Views.Prediction;

/// <summary>
/// 予測タブの予想印一覧（予測タブの DataContext をそのまま使う）。
/// </summary>
public partial class PredictionView_PredictionList : UserControl
{
    public PredictionView_PredictionList()
    {
        InitializeComponent();
    }
}
