/*
 * Holds the entitlement the license client works with: JsonProperty maps the server's snake_case
 * keys onto properties, while JsonIgnore members carry client-side state that is set outside
 * deserialization. Three factories build entitlements locally, with no server reply, each stamping
 * ServerTime with the current UTC time: a guest marked as fallback, a signed-out guest with no
 * fallback flag, and a restricted plan that holds a device error and a message.
 */
using Newtonsoft.Json;

namespace GalreMex.Services.License.Models;

/// <summary>
/// サーバーから受け取るエンタイトルメント情報。
/// JWT の claim を展開したもの、およびフォールバック時のゲスト値を含む。
/// </summary>
public class EntitlementResponse
{
    /// <summary>
    /// Only ServerTime is parsed into a date type; the date-like fields below stay strings.
    /// </summary>
    [JsonProperty("server_time")]
    public DateTimeOffset ServerTime { get; set; }

    [JsonProperty("plan")]
    public string Plan { get; set; } = string.Empty;

    [JsonProperty("payment_warning")]
    public string? PaymentWarning { get; set; }

    [JsonProperty("grace_period_end")]
    public string? GracePeriodEnd { get; set; }

    [JsonProperty("trial_end")]
    public string? TrialEnd { get; set; }

    /// <summary>
    /// Nullable, so a missing key stays null rather than reading as false.
    /// </summary>
    [JsonProperty("trial_cancel_at_period_end")]
    public bool? TrialCancelAtPeriodEnd { get; set; }

    [JsonProperty("device_status")]
    public string DeviceStatus { get; set; } = string.Empty;

    /// <summary>
    /// 成功時は null。期限切れ時に表示するメール文言の表示用に保持する。
    /// </summary>
    [JsonIgnore]
    public string? Email { get; set; }

    /// <summary>別 PC 切替（予約）画面で「引き継ぐ端末」の有無判定に使う。</summary>
    [JsonIgnore]
    public bool HasRegisteredDevices { get; set; }

    /// <summary>
    /// CreateGuestFallback and CreateDeviceErrorFallback set this, and CreateSignedOutGuest does
    /// not, which separates a failed check from a deliberate sign-out.
    /// </summary>
    [JsonIgnore]
    public bool IsFallback { get; set; } = false;

    /// <summary>サインアウト済かどうか。</summary>
    [JsonIgnore]
    public bool IsSignedOut { get; set; } = false;

    /// <summary>
    /// True only for the exact, case-sensitive value "error"; the empty-string default gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsDeviceError => DeviceStatus == "error";

    /// <summary>
    /// EntitlementState.FallbackMessage から設定される。
    /// IsFallback=true 時に Dashboard アラートで表示するメッセージ。
    /// </summary>
    [JsonIgnore]
    public string? FallbackMessage { get; set; }

    /// <summary>糸切れフォールバック用のゲストエンタイトルメントを生成する。</summary>
    public static EntitlementResponse CreateGuestFallback() => new()
    {
        ServerTime = DateTimeOffset.UtcNow,
        Plan = "guest",
        DeviceStatus = string.Empty,
        IsFallback = true
    };

    /// <summary>サインアウトによる正常なゲスト状態（フォールバックアラートなし）。</summary>
    public static EntitlementResponse CreateSignedOutGuest() => new()
    {
        ServerTime = DateTimeOffset.UtcNow,
        Plan = "guest",
        DeviceStatus = string.Empty,
        IsFallback = false,
        IsSignedOut = true
    };

    /// <summary>予約アクティベーション失敗時に返す、端末を機能ロックする制限付きエンタイトルメントを生成する。</summary>
    public static EntitlementResponse CreateDeviceErrorFallback() => new()
    {
        ServerTime = DateTimeOffset.UtcNow,
        Plan = "restricted",
        DeviceStatus = "error",
        IsFallback = true,
        FallbackMessage = "サーバーとの通信に問題があります。しばらく待ってから再起動してください"
    };
}
