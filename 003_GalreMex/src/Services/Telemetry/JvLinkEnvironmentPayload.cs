/*
 * Builds the jvlink_env dictionary from x86/x64 availability, route and version.
 */
namespace GalreMex.Services.Telemetry;

/// <summary><c>jvlink_env</c> のペイロード。版が取れなければ値なし (null) で送る。</summary>
public static class JvLinkEnvironmentPayload
{
    /// <summary>
    /// The ! operator only silences the nullability warning, so a missing version is stored as
    /// null.
    /// </summary>
    public static IReadOnlyDictionary<string, object> Build(bool hasX86, bool hasX64, string usedRoute, string? version)
        => new Dictionary<string, object>
        {
            ["jvlink_x86"] = hasX86,
            ["jvlink_x64"] = hasX64,
            ["used_route"] = usedRoute,
            ["jvlink_version"] = version!,
        };
}
