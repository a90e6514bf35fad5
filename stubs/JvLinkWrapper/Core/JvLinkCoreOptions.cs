// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
using JvLinkWrapper.Core.ComBridge;

namespace JvLinkWrapper.Core;

/// <summary>コアクライアントの設定。</summary>
public class JvLinkCoreOptions
{
    /// <summary>レース DB (SQLite) のファイルパス。</summary>
    public string DatabaseFilePath { get; set; } = "";

    /// <summary>
    /// JV-Link の代わりにレコードを読むデータフォルダ。種別ごとに1つの JSON ファイル
    /// (RA.json, SE.json, ...) を置く。未設定・存在しない場合は JV-Link が無い環境と同じ応答になる。
    /// </summary>
    public string? DataDirectory { get; set; }

    /// <summary>COM ブリッジの経路選択（32bit/64bit）。</summary>
    public ComBridgeRoutePreference RoutePreference { get; set; } = ComBridgeRoutePreference.Auto;
}
