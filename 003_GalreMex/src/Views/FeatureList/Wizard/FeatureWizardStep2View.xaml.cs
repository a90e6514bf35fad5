/*
 * Code-behind for the second feature wizard step view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalreMex.Views.FeatureList.Wizard;

/// <summary>
/// FeatureWizardStep2View.xaml の相互作用ロジック
/// </summary>
public partial class FeatureWizardStep2View : UserControl
{
    public FeatureWizardStep2View()
    {
        InitializeComponent();
    }
}
