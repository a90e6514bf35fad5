/*
 * Code-behind for the third feature wizard step view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalreMex.Views.FeatureList.Wizard;

/// <summary>
/// FeatureWizardStep3View.xaml の相互作用ロジック
/// </summary>
public partial class FeatureWizardStep3View : UserControl
{
    public FeatureWizardStep3View()
    {
        InitializeComponent();
    }
}
