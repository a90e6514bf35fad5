/*
 * Turns a compact JWT into a JwtParseResult. It splits the token into three dot-separated
 * segments, Base64URL-decodes the header and payload into JSON objects, then checks in order the
 * ES256 signature against a key found by kid through the JWKS provider, the exp claim, and a
 * license claim whose v must be 2. Only after every check passes is the license object mapped to
 * an EntitlementResponse, where the local device ID from the device ID provider is matched against
 * the blocked and registered ID lists. TryReadExpiry uses the same decoding helpers but skips
 * every verification step.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License;

/// <summary>
/// JWT のパース・ES256 署名検証・有効期限チェックを行い v2 スキーマに一致しないトークンを弾く。
/// </summary>
public sealed class JwtClaimsParser(IJwksProvider jwksProvider, IDeviceIdProvider deviceIdProvider) : IJwtClaimsParser
{
    /// <summary>
    /// The null checks run during field initialization, so construction fails at once rather than
    /// at the first Parse call.
    /// </summary>
    private readonly IJwksProvider _jwksProvider = jwksProvider
        ?? throw new ArgumentNullException(nameof(jwksProvider));

    private readonly IDeviceIdProvider _deviceIdProvider = deviceIdProvider
        ?? throw new ArgumentNullException(nameof(deviceIdProvider));

    /// <summary>
    /// JWT のパース・署名検証を行い、<see cref="JwtParseResult"/> を返します。
    /// </summary>
    public JwtParseResult Parse(string jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return JwtParseResult.Invalid("JWT が null または空文字");
        }

        // Split does not trim, so a trailing dot or extra segments, such as the five parts of a
        // JWE, fail the count check below.
        var segments = jwt.Split('.');
        if (segments.Length != 3)
        {
            return JwtParseResult.Invalid($"JWT セグメント数が不正 (expected=3, actual={segments.Length})");
        }

        JObject header;
        JObject payload;
        try
        {
            // A bad Base64URL length or character throws FormatException, while malformed JSON, a
            // non-object root or trailing text after the object throws another exception type,
            // which gives the two distinct reasons below.
            header = ParseJsonObject(Encoding.UTF8.GetString(Base64UrlDecode(segments[0])));
            payload = ParseJsonObject(Encoding.UTF8.GetString(Base64UrlDecode(segments[1])));
        }
        catch (FormatException ex)
        {
            return JwtParseResult.Invalid("Base64URL デコード失敗: " + ex.Message);
        }
        catch (Exception ex)
        {
            return JwtParseResult.Invalid("JSON パース失敗: " + ex.Message);
        }

        // The signature is checked before any claim is read, so exp and license values from a
        // forged payload never reach the entitlement; a non-null result is already the failure to
        // return.
        var signatureResult = VerifySignature(segments, header);
        if (signatureResult is not null)
        {
            return signatureResult;
        }

        // Expiry is judged only after the signature holds, and a token with no exp passes this
        // step.
        var expirationResult = VerifyExpiration(payload);
        if (expirationResult is not null)
        {
            return expirationResult;
        }

        // The as cast yields null both when the claim is absent and when it is a string, array or
        // other non-object.
        var licenseToken = payload["license"] as JObject;
        if (licenseToken is null)
        {
            return JwtParseResult.Invalid("license クレームが存在しない (β 期間中の最終仕様では非対応)");
        }

        // SafeGetInt returns null for an absent or unreadable v, which also fails the != 2
        // comparison, so only a value read as 2 proceeds.
        var version = SafeGetInt(licenseToken["v"]);
        if (version != 2)
        {
            return JwtParseResult.Invalid($"license.v が 2 ではない (actual={version})");
        }

        var entitlement = BuildEntitlement(licenseToken, payload);
        // version.Value cannot throw here because the check above already excluded null.
        return JwtParseResult.Success(entitlement, version.Value);
    }

    /// <summary>
    /// 検証せずにペイロードの exp だけを読みます。
    /// </summary>
    public DateTimeOffset? TryReadExpiry(string jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return null;
        }

        var segments = jwt.Split('.');
        if (segments.Length != 3)
        {
            return null;
        }

        // Any failure in decoding, JSON parsing or converting exp, including an exp outside the
        // DateTimeOffset range, becomes null rather than an exception.
        try
        {
            var payload = ParseJsonObject(Encoding.UTF8.GetString(Base64UrlDecode(segments[1])));
            var exp = SafeGetLong(payload["exp"]);
            return exp.HasValue ? DateTimeOffset.FromUnixTimeSeconds(exp.Value) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// JWKS から「JWT ヘッダのキー ID (kid)」に対応する ES256 公開鍵を取得し、
    /// JWT ASCII ペイロードとバイナリ署名に対して ECDSA 検証を実施する。
    /// <para>
    /// kid に対応する鍵がキャッシュに無い場合は <see cref="JwtParseResult.UnknownKid(string)"/> を返す。
    /// 検証成功時は null を返す。
    /// </para>
    /// </summary>
    private JwtParseResult? VerifySignature(string[] segments, JObject header)
    {
        // alg is compared ordinally against the one accepted value, so "es256", "none" or any RSA
        // algorithm is rejected before a key is looked up.
        var algorithm = SafeGetString(header["alg"]);
        if (!string.Equals(algorithm, "ES256", StringComparison.Ordinal))
        {
            return JwtParseResult.Invalid($"未対応の署名アルゴリズム (alg={algorithm}, 期待=ES256)");
        }

        var kid = SafeGetString(header["kid"]);
        if (string.IsNullOrEmpty(kid))
        {
            return JwtParseResult.Invalid("header.kid が存在しない (署名検証に必要)");
        }

        // A cache miss is reported as UnknownKid rather than Invalid, which keeps a kid missing
        // from the JWKS cache distinct from a malformed token.
        var jwk = _jwksProvider.GetKey(kid);
        if (jwk is null)
        {
            return JwtParseResult.UnknownKid(kid);
        }

        try
        {
            using var ecdsa = jwk.ToEcdsa();
            // The signed bytes are the encoded header and payload segments joined by a dot, not
            // the decoded JSON, so re-serializing the JSON would break verification.
            var signingInput = Encoding.UTF8.GetBytes($"{segments[0]}.{segments[1]}");
            byte[] signature;
            try
            {
                signature = Base64UrlDecode(segments[2]);
            }
            catch (FormatException ex)
            {
                return JwtParseResult.Invalid("署名の Base64URL デコード失敗: " + ex.Message);
            }

            // By default ECDsa.VerifyData reads the signature as raw r and s concatenated, the
            // 64-byte form an ES256 JWS signature uses; SHA-256 matches the alg checked above.
            if (!ecdsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256))
            {
                return JwtParseResult.Invalid("署名がペイロードと一致しない (改ざんの可能性)");
            }

            return null;
        }
        catch (Exception ex)
        {
            // Failures while building the key from the JWK or during verification become an
            // Invalid result, so a bad key never makes Parse throw.
            return JwtParseResult.Invalid($"署名検証中に例外発生 ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// ペイロード <c>exp</c> クレームを UTC 秒数として解釈し、現在時刻と比較する。
    /// 期限切れの場合は理由とともに <see cref="JwtParseResult.Invalid(string)"/> を返す。
    /// </summary>
    private static JwtParseResult? VerifyExpiration(JObject payload)
    {
        // A missing or unconvertible exp returns null here, so such a token is treated as not
        // expiring.
        var exp = SafeGetLong(payload["exp"]);
        if (!exp.HasValue)
        {
            return null;
        }

        DateTimeOffset expiry;
        try
        {
            // FromUnixTimeSeconds accepts only -62135596800 to 253402300799; for example
            // exp=10000000000000 throws and is reported as out of range instead of escaping Parse.
            expiry = DateTimeOffset.FromUnixTimeSeconds(exp.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return JwtParseResult.Invalid($"exp の値が DateTimeOffset 範囲外 (exp={exp})");
        }

        // The comparison uses >=, so a token whose exp equals the current second is already
        // expired.
        if (DateTimeOffset.UtcNow >= expiry)
        {
            return JwtParseResult.Invalid($"JWT が期限切れ (exp={expiry:o})");
        }

        return null;
    }

    /// <summary>
    /// JWT ライセンスペイロード (プラン / trial ブロック一覧ほか) + サーバー時刻 (ペイロード iat)
    /// で <see cref="EntitlementResponse"/> を組み立てる。端末はこのローカル情報だけで認可判定するため、
    /// 照合不能 (registered_device_ids 不在 / デバイス ID 取得不能) の場合は「未登録」とみなす。
    /// </summary>
    private EntitlementResponse BuildEntitlement(JObject license, JObject payload)
    {
        // A missing or unreadable plan defaults to "guest"; the lowercased form is what the
        // Pro-plan check and EntitlementResponse.Plan receive.
        var plan = SafeGetString(license["plan"])?.ToLowerInvariant() ?? "guest";
        var issuedAt = SafeGetLong(payload["iat"]);
        // ServerTime comes from iat when it is present and in range, otherwise from the local
        // clock at parse time.
        var serverTime = DateTimeOffset.UtcNow;
        if (issuedAt.HasValue)
        {
            try
            {
                serverTime = DateTimeOffset.FromUnixTimeSeconds(issuedAt.Value);
            }
            catch (ArgumentOutOfRangeException)
            {
                // 範囲外の iat は現在時刻で代用する。
            }
        }

        // v2 は registered_device_ids / trial_blocked_device_ids の受け渡しのみで、本端末の登録状態は端末側が判定する。
        var localDeviceId = TryGetLocalDeviceId();
        // The order of the tests sets precedence: a device in trial_blocked_device_ids is reported
        // as trial_blocked even if it is also registered, and registration is checked only after
        // that.
        string deviceStatus = IsLocalDeviceTrialBlocked(license, localDeviceId)
            ? "trial_blocked"
            : IsLocalDeviceRegistered(license, localDeviceId, plan)
                ? "authorized"
                : "not_registered";
        string? paymentWarning = SafeGetString(license["payment_warning"]);
        string? gracePeriodEnd = SafeGetString(license["grace_period_end"]);
        // trial_end accepts only a JSON string token, while payment_warning and grace_period_end
        // accept whatever Value<string> can convert.
        string? trialEnd = SafeGetStrictString(license["trial_end"]);
        bool? trialCancelAtPeriodEnd = SafeGetBoolean(license["trial_cancel_at_period_end"]);
        string? email = SafeGetString(payload["email"]);

        // HasRegisteredDevices is true whenever the list has any entry, even if none matches this
        // device or the device ID could not be read.
        return new EntitlementResponse
        {
            ServerTime = serverTime,
            Plan = plan,
            DeviceStatus = deviceStatus,
            HasRegisteredDevices =
                license["registered_device_ids"] is JArray deviceIds && deviceIds.Count > 0,
            PaymentWarning = paymentWarning,
            GracePeriodEnd = gracePeriodEnd,
            TrialEnd = trialEnd,
            TrialCancelAtPeriodEnd = trialCancelAtPeriodEnd,
            Email = email,
            IsFallback = false
        };
    }

    /// <summary>
    /// ライセンスペイロードの <c>trial_blocked_device_ids</c> から本端末のトライアル失効状態を判定する。
    /// ブロック一覧が空 (または無効 ID のみ) の場合は失効なし、本端末 ID が一覧に含まれる場合に失効。
    /// 本端末のデバイス識別子が取れない (照合不能な) 場合は安全側へ倒し、一覧が非空なら失効扱い。
    /// </summary>
    private bool IsLocalDeviceTrialBlocked(JObject license, string? localDeviceId)
    {
        // A missing claim, a non-array value or an empty array all mean no block, whatever the
        // device ID.
        if (license["trial_blocked_device_ids"] is not JArray blockedIds || blockedIds.Count == 0)
        {
            return false;
        }

        // この端末の識別子が立てられない状態でブロック一覧が非空なら、端末を特定できないため無効側へ倒す。
        if (localDeviceId is null)
        {
            // Example: trial_blocked_device_ids=["abc"] with no readable local ID returns true,
            // while the same list with local ID "xyz" returns false.
            return true;
        }

        return ContainsDeviceId(blockedIds, localDeviceId);
    }

    /// <summary>
    /// ライセンスペイロードの <c>registered_device_ids</c> に本端末の識別子が含まれているか判定する。
    /// クレームが無い、本端末の識別子が取れない (照合不能) 場合は「未登録」とみなす。
    /// </summary>
    private static bool IsLocalDeviceRegistered(JObject license, string? localDeviceId, string plan)
    {
        if (license["registered_device_ids"] is not JArray deviceIds)
        {
            // The warning is logged only for plans that RaceAccessPolicy.IsProPlan accepts; the
            // result is false for every plan.
            if (RaceAccessPolicy.IsProPlan(plan))
            {
                Log.Warning(
                    "License v2: JWT に license.registered_device_ids がありません (plan={Plan})。この端末を未登録として扱います。",
                    plan);
            }

            return false;
        }

        if (localDeviceId is null)
        {
            return false;
        }

        return ContainsDeviceId(deviceIds, localDeviceId);
    }

    /// <summary>
    /// Both an empty ID and any exception from the provider become null, which the two list checks
    /// treat differently: blocked when a non-empty block list exists, unregistered otherwise.
    /// </summary>
    private string? TryGetLocalDeviceId()
    {
        try
        {
            var id = _deviceIdProvider.GetDeviceId();
            return string.IsNullOrEmpty(id) ? null : id;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: デバイス ID を取得できず、この端末の照合ができません。");
            return null;
        }
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and non-string entries are skipped, so [123] never
    /// matches a local ID of "123".
    /// </summary>
    private static bool ContainsDeviceId(JArray deviceIds, string localDeviceId)
    {
        foreach (var item in deviceIds)
        {
            if (item.Type == JTokenType.String
                && string.Equals(SafeGetString(item), localDeviceId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only conversion failures are swallowed; a JSON null yields null through the nullable target
    /// type.
    /// </summary>
    private static int? SafeGetInt(JToken? token)
    {
        if (token is null)
        {
            return null;
        }

        try
        {
            return token.Value<int?>();
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used for exp and iat; a value that cannot be converted, or one beyond the long range, gives
    /// null instead of an exception.
    /// </summary>
    private static long? SafeGetLong(JToken? token)
    {
        if (token is null)
        {
            return null;
        }

        try
        {
            return token.Value<long?>();
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// An object or array token makes Value&lt;string&gt; throw InvalidCastException, which becomes
    /// null here.
    /// </summary>
    private static string? SafeGetString(JToken? token)
    {
        if (token is null)
        {
            return null;
        }

        try
        {
            return token.Value<string>();
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>
    /// JWT クレームのブール値だけ明示的な <see langword="bool"/> として読む。
    /// JSON の文字列 "true" を <see cref="bool"/> へ無条件変換せず、破損クレームを <c>null</c>
    /// (未返却扱い) に落とす。
    /// </summary>
    private static bool? SafeGetBoolean(JToken? token)
    {
        if (token is null || token.Type != JTokenType.Boolean)
        {
            return null;
        }

        return token.Value<bool>();
    }

    /// <summary>
    /// Only a JSON string token is returned, and any other token type gives null, in the same way
    /// SafeGetBoolean handles booleans.
    /// </summary>
    private static string? SafeGetStrictString(JToken? token)
    {
        if (token is null || token.Type != JTokenType.String)
        {
            return null;
        }

        return token.Value<string>();
    }

    private static JObject ParseJsonObject(string json)
    {
        using var reader = new StringReader(json);
        // DateParseHandling.None keeps date-like claim strings such as trial_end as string tokens;
        // a Date token would fail the strict string check.
        using var jsonReader = new Newtonsoft.Json.JsonTextReader(reader)
        {
            DateParseHandling = Newtonsoft.Json.DateParseHandling.None
        };

        var loaded = JObject.Load(jsonReader);
        // Reading to the end makes the reader reject any non-whitespace text after the root
        // object, so a payload such as {}x fails instead of being accepted.
        while (jsonReader.Read())
        {
        }

        return loaded;
    }

    private static byte[] Base64UrlDecode(string base64Url)
    {
        // Maps the URL-safe alphabet back to standard Base64 and restores the padding from the
        // length remainder: a 22-character segment (22 % 4 = 2) gets "==", and a 23-character one
        // gets "=".
        var padded = base64Url.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2:
                padded += "==";
                break;
            case 3:
                padded += "=";
                break;
            case 0:
                break;
            default:
                // A remainder of 1 can never come from whole bytes, so it throws FormatException,
                // which Parse reports as a Base64URL failure.
                throw new FormatException("Base64URL の長さが不正");
        }

        return Convert.FromBase64String(padded);
    }
}
