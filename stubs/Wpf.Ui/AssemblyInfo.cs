// Stand-in for the Wpf.Ui control library, written from this project's callers.
using System.Windows.Markup;

// GalreMex's XAML maps xmlns:ui to this URI and names ui:FluentWindow.
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
