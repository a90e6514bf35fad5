// Stand-in for the Wpf.Ui control library, written from this project's callers.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>
/// Window base class of every GalreMex window. The stand-in draws a plain WPF window: no Mica
/// backdrop and no custom title bar, which only change the look.
/// </summary>
public class FluentWindow : Window
{
}
