/*
 * Declares three JV-Link error steps: showing a notice, asking whether to open settings, and
 * opening the settings.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Nordatra.WpfFoundation.Services;

/// <summary>JV-Link error response handling.</summary>
public interface IJvLinkErrorPresenter
{
    void ShowNotice(string message, string title, Window owner);
    bool ConfirmOpenSettings(string message, string title, Window owner);
    Task OpenSettingsAsync();
}
