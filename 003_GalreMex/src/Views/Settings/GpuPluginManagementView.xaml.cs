/*
 * Code-behind that only builds this control's XAML-defined content and adds no behavior of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;
using GalreMex.Views.Shared;

namespace GalreMex.Views.Settings;

/// <summary>
/// GPU 加速プラグインの管理画面。
/// </summary>
public partial class GpuPluginManagementView : UserControl
{
    public GpuPluginManagementView()
    {
        InitializeComponent();
    }
}
