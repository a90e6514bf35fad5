/*
 * Code-behind for the first feature wizard step view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalreMex.Views.FeatureList.Wizard;

/// <summary>
/// FeatureWizardStep1View.xaml の相互作用ロジック
/// </summary>
public partial class FeatureWizardStep1View : UserControl
{
    public FeatureWizardStep1View()
    {
        InitializeComponent();
    }
}
