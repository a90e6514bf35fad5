namespace GalreMex;

/// <summary>
/// JV-Link COM bitness の起動時解決方針。
/// </summary>
public enum JvLinkBitnessPreference
{
    /// <summary>
    /// 実行環境の bitness に従う。
    /// </summary>
    Auto = 0,

    /// <summary>
    /// 32-bit JV-Link を優先する。
    /// </summary>
    PreferX86 = 1,

    /// <summary>x64 JV-Link を優先する。</summary>
    PreferX64 = 2,
}
