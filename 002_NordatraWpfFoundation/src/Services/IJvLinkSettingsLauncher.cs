using System.Threading.Tasks;

namespace Nordatra.WpfFoundation.Services;

/// <summary>Opens the external JV-Link settings window.</summary>
public interface IJvLinkSettingsLauncher
{
    /// <summary>
    /// Launches the JV-Link settings window.
    /// </summary>
    Task OpenAsync();
}
