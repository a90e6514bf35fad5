using JvLinkWrapper.Core.ComBridge;

namespace GalreMex.Services;

/// <summary>アプリ設定の JV-Link ビット数指定を COM ブリッジの経路選択へ写像する。</summary>
public static class JvLinkBitnessPreferenceMapping
{
    /// <summary>設定値を COM ブリッジの経路選択へ写像する。</summary>
    public static ComBridgeRoutePreference ToComBridgeRoutePreference(
        this JvLinkBitnessPreference preference) => preference switch
        {
            JvLinkBitnessPreference.PreferX86 => ComBridgeRoutePreference.PreferX86,
            JvLinkBitnessPreference.PreferX64 => ComBridgeRoutePreference.PreferX64,
            _ => ComBridgeRoutePreference.Auto
        };
}
