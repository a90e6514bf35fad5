/*
 * Holds the sign-in data shapes: a session saved and restored as JSON under fixed snake_case keys,
 * the tokens from browser sign-in, an exception that carries a classified error code, and enums
 * for session state changes and JWT check results.
 */
using Newtonsoft.Json;

namespace GalreMex.Services.License.Models;

/// <summary>保存・復元される認証セッション。</summary>
public sealed class AuthSession
{
    /// <summary>
    /// The JsonProperty strings set the saved key names. If one changes, a file saved with the old
    /// key loads that property as its default value.
    /// </summary>
    [JsonProperty("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>アクセストークンの有効期限（UTC）。</summary>
    [JsonProperty("expires_at")]
    public DateTime ExpiresAt { get; set; }

    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }
}

/// <summary>ブラウザ認証で得たトークンと、端末登録に結び付ける PKCE コードベリファイヤ。</summary>
public sealed record AuthTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiration,
    string DeviceRegistrationCodeVerifier);

/// <summary>認証エラーの分類。</summary>
public enum AuthErrorCode
{
    Timeout,
    NetworkError,
    RefreshFailed,
    SessionRevoked,
    CsrfMismatch,
    ServerError,
    ListenerUnavailable,
    AuthorizationDenied
}

/// <summary>分類付きの認証エラー。<see cref="Exception.Message"/> は表示用の文言。</summary>
public sealed class AuthException : Exception
{
    public AuthErrorCode ErrorCode { get; }

    /// <summary>
    /// The message becomes Exception.Message, and ErrorCode lets callers branch on the error
    /// without parsing the text.
    /// </summary>
    public AuthException(AuthErrorCode errorCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }
}

/// <summary>認証セッションの状態変化。</summary>
public enum AuthStateKind
{
    SignedIn,
    TokenRefreshed,
    SignedOut,
    SaveFailed
}

/// <summary>JWT 検証の結果区分。</summary>
public enum JwtParseStatus
{
    Success,
    Invalid
}
