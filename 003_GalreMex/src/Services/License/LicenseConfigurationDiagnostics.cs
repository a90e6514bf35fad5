/*
 * Records, without any setting values, where each of four required license settings came from and
 * which of them are empty, and writes that snapshot to Serilog and to a Sentry scope. Capture
 * searches the configuration root's providers for the source of each key and uses RequiredValues
 * to find the empty ones; the constructor adds whether three settings files exist in the given
 * directory. Log and ApplyTo both write this same captured state.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Sentry;

namespace GalreMex.Services.License;

/// <summary>
/// 配布ビルドへ適用されたライセンス接続設定の取得状況を秘密値なしで記録する。
/// </summary>
public sealed class LicenseConfigurationDiagnostics
{
    private readonly bool _appSettingsFileExists;
    private readonly bool _userSettingsFileExists;
    private readonly bool _legacySettingsFileExists;
    private readonly string[] _missingKeys;
    private readonly Dictionary<string, string> _sources;

    private LicenseConfigurationDiagnostics(
        string directory,
        string[] missingKeys,
        Dictionary<string, string> sources)
    {
        // File existence is checked once, at construction, so the result reflects the files at
        // Capture time, not when Log or ApplyTo run.
        _appSettingsFileExists = File.Exists(Path.Combine(directory, "appsettings.json"));
        _userSettingsFileExists = File.Exists(Path.Combine(directory, "user-settings.json"));
        _legacySettingsFileExists = File.Exists(Path.Combine(directory, "appsettings.legacy.json"));
        _missingKeys = missingKeys;
        _sources = sources;
    }

    /// <summary>
    /// 実際の設定ルートからライセンス接続設定の取得元だけを記録する。
    /// </summary>
    public static LicenseConfigurationDiagnostics Capture(
        IConfigurationRoot configuration,
        string directory,
        LicenseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(settings);

        // Providers added later override earlier ones, so after reversing, the first provider that
        // holds a key is the one whose value is used.
        var providers = configuration.Providers.Reverse().ToArray();
        var sources = new Dictionary<string, string>();
        foreach (var (key, _) in RequiredValues(settings))
        {
            var provider = providers.FirstOrDefault(
                p => p.TryGet($"License:{key}", out _));
            // A JSON provider is named by its file name, or "json" when that is null; another
            // provider by its type name; a key no provider holds is recorded as "code-default".
            sources[key] = provider is JsonConfigurationProvider json
                ? Path.GetFileName(json.Source.Path) ?? "json"
                : provider?.GetType().Name ?? "code-default";
        }

        return new LicenseConfigurationDiagnostics(
            directory,
            GetMissingKeys(settings),
            sources);
    }

    /// <summary>
    /// 設定ファイルの有無、未設定キー、各キーの取得元を秘密値なしでログへ記録する。
    /// </summary>
    public void Log(Serilog.ILogger logger)
    {
        // Only booleans, key names and source names are logged; the @ in the template makes
        // Serilog log the dictionary as structured properties.
        logger.Information(
            "[StartupConfig] ライセンス接続設定: AppSettingsFileExists={AppSettingsFileExists}, UserSettingsFileExists={UserSettingsFileExists}, LegacySettingsFileExists={LegacySettingsFileExists}, MissingKeys={MissingKeys}, LicenseKeySources={@LicenseKeySources}",
            _appSettingsFileExists,
            _userSettingsFileExists,
            _legacySettingsFileExists,
            _missingKeys,
            _sources);
    }

    /// <summary>
    /// Sentry の診断情報へ秘密値なしで記録する。
    /// </summary>
    public void ApplyTo(Scope scope)
    {
        scope.Contexts["license_configuration"] = new Dictionary<string, object?>
        {
            ["appsettings_file_exists"] = _appSettingsFileExists,
            ["user_settings_file_exists"] = _userSettingsFileExists,
            ["legacy_settings_file_exists"] = _legacySettingsFileExists,
            ["missing_keys"] = _missingKeys,
            ["key_sources"] = _sources
        };
    }

    internal static string[] GetMissingKeys(LicenseSettings settings)
    {
        // A key counts as missing when its value is null, empty or only whitespace; for example, a
        // SupabaseUrl of " " is listed.
        return RequiredValues(settings)
            .Where(pair => string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => pair.Name)
            .ToArray();
    }

    private static (string Name, string? Value)[] RequiredValues(LicenseSettings settings)
    {
        // This list is the one definition shared by the source lookup and the missing-key check,
        // so a key added here appears in both.
        return
        [
            (nameof(LicenseSettings.SupabaseUrl), settings.SupabaseUrl),
            (nameof(LicenseSettings.SupabasePublishableKey), settings.SupabasePublishableKey),
            (nameof(LicenseSettings.WebBaseUrl), settings.WebBaseUrl),
            (nameof(LicenseSettings.OAuthClientId), settings.OAuthClientId)
        ];
    }
}
