using System.Text.Json.Serialization;

namespace GalreMex.Services.Announcements;

/// <summary>アップデート・キャンペーン情報の種別。</summary>
public enum AnnouncementType
{
    /// <summary>アップデート。</summary>
    Update,

    /// <summary>キャンペーン。</summary>
    Campaign,
}
