/*
 * Resolves where ipatgo.exe is expected: an explicitly configured path wins, and otherwise a
 * per-user folder under LocalApplicationData named by configDir is used. Detection only checks
 * whether the file exists at that moment.
 */
namespace Nordatra.Ipat;

/// <summary>
/// ipatgo.exe の専用フォルダ (%LocalAppData%\{アプリ名}\ipatgo) と既定の実行ファイルパス。
/// </summary>
public static class IpatGoPaths
{
    public const string ExecutableName = "ipatgo.exe";

    public static string DefaultDirectory(string configDir) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), configDir, "ipatgo");

    public static string DefaultExecutablePath(string configDir) =>
        Path.Combine(DefaultDirectory(configDir), ExecutableName);
}

/// <summary>ipatgo.exe の導入判定の結果。</summary>
public sealed record IpatGoInstallationResult(bool IsInstalled, string ResolvedExecutablePath);

/// <summary>設定のパス (未設定なら既定パス) に ipatgo.exe があるかを判定する。</summary>
public static class IpatGoInstallation
{
    public static IpatGoInstallationResult Detect(string? configuredPath, string configDir)
    {
        // A whitespace-only configured path counts as unset, so "  " falls back to the default
        // path.
        var path = string.IsNullOrWhiteSpace(configuredPath)
            ? IpatGoPaths.DefaultExecutablePath(configDir)
            : configuredPath;
        // The resolved path is returned even when the file is missing.
        return new IpatGoInstallationResult(File.Exists(path), path);
    }
}
