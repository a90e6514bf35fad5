/*
 * Holds the context shared across the application: the service provider, the settings file path
 * and three descriptive strings. The constructor rejects null for each of them, and none can
 * change afterwards. The user settings path is not stored but worked out again on every read.
 */
using System.IO;

namespace GalreMex;

/// <summary>
/// アプリケーションで共有するコンテキスト情報。
/// </summary>
public class AppContextImpl : IAppContext
{
    public IServiceProvider Services { get; }
    public string SettingsFilePath { get; }
    public string UserSettingsFilePath => Path.Combine(Path.GetDirectoryName(SettingsFilePath) ?? string.Empty, "user-settings.json");
    public string Version { get; }
    public string DisplayName { get; }
    public string SoftwareName { get; }

    public AppContextImpl(IServiceProvider services, string settingsFilePath, string version, string displayName, string softwareName)
    {
        Services = services ?? throw new ArgumentNullException(nameof(services));
        SettingsFilePath = settingsFilePath ?? throw new ArgumentNullException(nameof(settingsFilePath));
        Version = version ?? throw new ArgumentNullException(nameof(version));
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        SoftwareName = softwareName ?? throw new ArgumentNullException(nameof(softwareName));
    }
}
