/*
 * Wizard confirmation step whose code-behind only loads its XAML; any behavior lives in the markup
 * or its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using GalreMex.ViewModels.Wizard;
using GalreMex.Services;

namespace GalreMex.Views.Wizard;

/// <summary>
/// Step 4: 確認画面
/// </summary>
public partial class Step4ConfirmationView : UserControl
{
    public Step4ConfirmationView()
    {
        InitializeComponent();
    }
}
