namespace GalreMex.Services.License.Models;

/// <summary>エンタイトルメントの device_status の区分。</summary>
public static class DeviceStatuses
{
    /// <summary>機能をすべて止める状態か。未登録・トライアル利用済みは止めずにゲスト扱いにする（<see cref="GalreMex.Services.License.FeatureGateService"/>）。</summary>
    public static bool IsRestricted(string? deviceStatus) => deviceStatus == "error";
}
