using Newtonsoft.Json;

namespace GalreMex.Services.License.Models;

/// <summary>アカウント API（GET functions/v1/account）の応答。</summary>
public sealed class AccountResponse
{
    [JsonProperty("plan")]
    public string Plan { get; set; } = string.Empty;

    [JsonProperty("max_devices")]
    public int MaxDevices { get; set; }

    [JsonProperty("devices")]
    public List<DeviceInfo> Devices { get; set; } = new();

    [JsonProperty("subscriptions")]
    public List<SubscriptionInfo> Subscriptions { get; set; } = new();
}

/// <summary>登録済み端末。</summary>
public sealed class DeviceInfo
{
    [JsonProperty("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonProperty("device_name")]
    public string? DeviceName { get; set; }
}

/// <summary>契約（サブスクリプション）の状態。</summary>
public sealed class SubscriptionInfo
{
    /// <summary>active / trialing / past_due / canceled など。</summary>
    [JsonProperty("status")]
    public string Status { get; set; } = string.Empty;

    [JsonProperty("trial_end")]
    public DateTimeOffset? TrialEnd { get; set; }

    [JsonProperty("current_period_end")]
    public DateTimeOffset? CurrentPeriodEnd { get; set; }
}

/// <summary>端末登録の結果区分。</summary>
public enum DeviceRegistrationStatus
{
    Registered,
    AlreadyRegistered,
    LimitExceeded,
    ChallengeExpired,
    KeyMismatch,
    ProofRejected,
    RegistrationQuotaExceeded,
    RecentDesktopAuthenticationRequired
}

/// <summary>端末登録（PUT functions/v1/account）の結果。</summary>
public sealed class DeviceRegistrationResult
{
    public DeviceRegistrationStatus Status { get; set; }

    /// <summary>上限超過時の最大台数。</summary>
    public int MaxDevices { get; set; }

    /// <summary>登録回数の上限に達したとき、次に登録できる時刻。</summary>
    public DateTimeOffset? AvailableAt { get; set; }

    /// <summary>この端末が過去のトライアルで使われていた。</summary>
    public bool TrialDeviceBlocked { get; set; }
}
