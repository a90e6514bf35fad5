/*
 * The code-behind only loads the XAML and sets no DataContext, so the control inherits its
 * parent's.
 */
using System.Windows.Controls;

namespace GalreMex.Views.Prediction;

/// <summary>
/// 予測タブの出馬表（予測タブの DataContext をそのまま使う）。
/// </summary>
public partial class PredictionView_HorseTable : UserControl
{
    public PredictionView_HorseTable()
    {
        InitializeComponent();
    }
}
