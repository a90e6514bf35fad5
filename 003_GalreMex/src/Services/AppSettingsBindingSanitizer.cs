using Microsoft.Extensions.Configuration;
using Nordatra.WpfFoundation.Configuration;

namespace GalreMex.Services;

/// <summary>
/// 外部編集された settings.json を AppSettings へ安全にバインドする。
/// 正規化処理は Nordatra.WpfFoundation.Configuration.ConfigurationEnumSanitizer へ委譲する。
/// </summary>
public static class AppSettingsBindingSanitizer
{
    /// <summary>
    /// Binding goes through ConfigurationEnumSanitizer instead of the plain configuration binder,
    /// so a hand-edited settings.json is normalised before it becomes AppSettings.
    /// </summary>
    public static AppSettings Bind(IConfigurationBuilder builder) =>
        ConfigurationEnumSanitizer.Bind<AppSettings>(builder);
}
