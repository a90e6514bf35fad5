// Stand-in for the Wpf.Ui control library, written from this project's callers.
namespace Wpf.Ui.Appearance;

/// <summary>
/// Theme applied to the application: the resolved light or dark look, never "follow the system".
/// </summary>
public enum ApplicationTheme
{
    /// <summary>Light look; the callers' fallback when no theme service is given.</summary>
    Light,

    /// <summary>Dark look.</summary>
    Dark,
}
