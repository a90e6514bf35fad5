// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
namespace JvLinkWrapper.Core.Diagnostics;

/// <summary>JV-Link の導入状況 (32bit / 64bit)。</summary>
public sealed record JvLinkInstallationStatus(bool HasX86, bool HasX64)
{
    public bool IsInstalled => HasX86 || HasX64;
}

/// <summary>JV-Link の導入状況を調べる。</summary>
public static class JvLinkInstallationDetector
{
    /// <summary>
    /// この環境には JV-Link の COM サーバーが無いため、常に「どちらも未導入」を返す。
    /// </summary>
    public static JvLinkInstallationStatus Detect() => new(false, false);
}
