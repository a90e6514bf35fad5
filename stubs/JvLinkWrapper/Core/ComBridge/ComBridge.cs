// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
namespace JvLinkWrapper.Core.ComBridge;

/// <summary>JV-Link COM の 32bit/64bit 経路の選び方。</summary>
public enum ComBridgeRoutePreference
{
    Auto = 0,
    PreferX86 = 1,
    PreferX64 = 2,
}

/// <summary>解決済みの COM ブリッジ経路。</summary>
public sealed record ComBridgeRouteInfo(string Bitness, string Description);

/// <summary>経路の表示。</summary>
public static class ComBridgeRouteDisplay
{
    public static string Format(ComBridgeRouteInfo? route) => route switch
    {
        null => "JV-Link: 未接続",
        { Bitness: "x86" } => "JV-Link: 32bit (x86)",
        { Bitness: "x64" } => "JV-Link: 64bit (x64)",
        _ => $"JV-Link: {route.Bitness}",
    };
}
