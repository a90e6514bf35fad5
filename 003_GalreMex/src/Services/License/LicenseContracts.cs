using GalreMex.Services.License.Models;

namespace GalreMex.Services.License;

/// <summary>ライセンス v2 の統合ファサード（<see cref="LicenseService"/>）の契約。</summary>
public interface ILicenseService
{
    bool IsLoggedIn { get; }
    EntitlementResponse? CurrentEntitlement { get; }
    string? CurrentEmail { get; }
    event EventHandler<EntitlementResponse>? EntitlementChanged;
    Task<bool> TryRestoreSessionAsync(CancellationToken ct = default);
    Task LoginAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task<LicenseRefreshOutcome> RefreshEntitlementsAsync(CancellationToken ct = default);
    string? GetAccessToken();
    string? GetDeviceRegistrationCodeVerifier();
    Task NotifyTrialDeviceBlockedAsync(string expectedAccountEmail, CancellationToken ct = default);
    Task NotifyLocalDeviceRegistrationAsync(bool isRegistered, string expectedAccountEmail, CancellationToken ct = default);
}

/// <summary><see cref="ILicenseService.RefreshEntitlementsAsync"/> の結果。</summary>
public enum LicenseRefreshOutcome
{
    /// <summary>セッションを更新して再評価した。</summary>
    Refreshed,
    /// <summary>refresh に失敗し、現在のトークンで再評価した。</summary>
    Failed,
    /// <summary>現在のトークンを検証できなかった。</summary>
    Unverified
}

/// <summary>デバイス登録直後の暫定判定。</summary>
internal enum LocalDeviceRegistrationHint
{
    None,
    Registered,
    NotRegistered
}

/// <summary>システムブラウザによる OAuth 認可コードフロー。</summary>
public interface IBrowserAuthService
{
    Task<AuthTokens> AuthenticateAsync(CancellationToken ct = default);
}

/// <summary>認証セッション（アクセストークンの保持・refresh・永続化）の契約。</summary>
public interface ISupabaseAuthClient
{
    AuthSession? CurrentSession { get; }
    event EventHandler<AuthStateKind>? AuthStateChanged;
    void LoadPersistedSession();
    AuthSession? PeekPersistedSession();
    Task<AuthSession?> RetrieveSessionAsync(CancellationToken ct = default);
    Task<AuthSession> SetSessionAsync(string accessToken, string refreshToken, CancellationToken ct = default);
    Task<AuthSession?> RefreshSessionAsync(CancellationToken ct = default);
    Task RefreshTokenAsync(string accessToken, string refreshToken, CancellationToken ct = default);
    void ClearLocalSession();
    Task SignOutAsync(CancellationToken ct = default);
}

/// <summary>セッションの保存先。</summary>
public interface ISessionPersistence
{
    void SaveSession(AuthSession session);
    AuthSession? LoadSession();
    void DestroySession();
}

/// <summary>一時的な I/O 失敗でセッションファイルを読めなかったことを示す（ファイルは残す）。</summary>
public sealed class SessionFileUnreadableException(Exception inner)
    : IOException("セッションファイルを一時的に読み込めません", inner);

/// <summary>JWT の署名検証と claim の展開。</summary>
public interface IJwtClaimsParser
{
    JwtParseResult Parse(string jwt);
    DateTimeOffset? TryReadExpiry(string jwt);
}

/// <summary>JWT 署名検証用の公開鍵集合（JWKS）。</summary>
public interface IJwksProvider
{
    Task EnsureInitializedAsync(CancellationToken ct = default);
    Task<bool> RefreshAsync(CancellationToken ct = default);
    Jwk? GetKey(string kid);
}

/// <summary>アクセストークンからエンタイトルメントを得る。</summary>
public interface IEntitlementService
{
    EntitlementResponse GetEntitlementsFromJwt(string accessToken);
}

/// <summary>ジョブ実行中などにプラン降格の適用を保留する判定。</summary>
public interface IEntitlementDowngradeGate
{
    /// <summary>保留理由。null なら保留しない。</summary>
    string? DeferReason { get; }
}

/// <summary>端末 ID。</summary>
public interface IDeviceIdProvider
{
    string GetDeviceId();
    string GetDeviceName();
}

/// <summary>端末鍵（登録と所持証明に使う）。</summary>
public interface IDeviceKeyService
{
    DevicePublicKey GetOrCreate(string deviceId);
    IReadOnlyList<DevicePublicKey> GetExisting(string deviceId);
    byte[] Sign(string deviceId, string keyId, byte[] data);
}

/// <summary>アカウント状態の取得と端末登録。</summary>
public interface IAccountService
{
    Task<AccountResponse> GetAccountAsync(string accessToken, CancellationToken ct = default);
    Task<DeviceRegistrationResult> RegisterDeviceAsync(
        string accessToken, string deviceId, string deviceName, string? reauthenticationCodeVerifier = null, CancellationToken ct = default);
    Task<bool> VerifyDevicePossessionAsync(string accessToken, string deviceId, CancellationToken ct = default);
}
