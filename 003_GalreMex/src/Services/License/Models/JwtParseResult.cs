namespace GalreMex.Services.License.Models;

/// <summary>
/// JWT 検証の結果。<see cref="JwtParser.Parse"/> が返す値。
/// Success 以外は <see cref="EntitlementState"/> 側でゲスト扱いにフォールバックする基準になる。
/// </summary>
public sealed class JwtParseResult
{
    public JwtParseStatus Status { get; }

    public EntitlementResponse? Entitlement { get; }

    /// <summary>失敗時の理由（運用ログ・デバッグ目的）。UI には出さない。</summary>
    public string? FailureReason { get; }

    /// <summary>JWT ペイロードの <c>v</c> claim（ロールバック検知に使う）。</summary>
    public int? ClaimVersion { get; }

    /// <summary>
    /// true の場合、原因はペイロード/署名ではなく JWT ヘッダの <c>kid</c> が
    /// JWKS に無いこと（キーローテーション中も起こりうる展開遅延）を示す。
    /// <see cref="EntitlementState"/> は JWKS を取り直して 1 回だけ再検証する。
    /// </summary>
    public bool IsUnknownKid { get; }

    /// <summary>
    /// Constructor is private so the three factories below are the only way to pair a status with
    /// its fields.
    /// </summary>
    private JwtParseResult(JwtParseStatus status, EntitlementResponse? entitlement, string? failureReason, int? claimVersion, bool isUnknownKid = false)
    {
        Status = status;
        Entitlement = entitlement;
        FailureReason = failureReason;
        ClaimVersion = claimVersion;
        IsUnknownKid = isUnknownKid;
    }

    /// <summary>
    /// The only path that sets Entitlement and ClaimVersion; every failure leaves both null.
    /// </summary>
    public static JwtParseResult Success(EntitlementResponse entitlement, int version)
        => new(JwtParseStatus.Success, entitlement, null, version);

    public static JwtParseResult Invalid(string reason)
        => new(JwtParseStatus.Invalid, null, reason, null);

    /// <summary>キーローテーションの展開遅延を区別できる「未知の kid」失敗。</summary>
    public static JwtParseResult UnknownKid(string kid)
        => new(JwtParseStatus.Invalid, null, $"未知の kid={kid} (JWKS にキーが無い / キーローテーション中)", null, isUnknownKid: true);
}
