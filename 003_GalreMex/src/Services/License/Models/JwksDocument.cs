using System.Security.Cryptography;
using Newtonsoft.Json;

namespace GalreMex.Services.License.Models;

/// <summary>
/// JWT 検証が参照する JWKS（公開鍵）ドキュメント。
/// サーバーの <c>GET /api/license/jwks</c> が返す JSON と 1:1 対応する。
/// 秘密鍵はクライアントに持たないため、参照するのは常に公開部分のみ。
/// </summary>
public sealed class JwksDocument
{
    /// <summary>
    /// No initializer, so a document without "keys" leaves this null; callers must check before
    /// iterating.
    /// </summary>
    [JsonProperty("keys")]
    public List<Jwk> Keys { get; set; }
}

/// <summary>
/// JWK (JSON Web Key) の EC（楕円曲線）公開鍵。クライアントの JWT 署名検証用。
/// サーバー契約では <c>kty=EC</c> / <c>crv=P-256</c>（alg=ES256）固定だが、
/// 未知の値の場合は <see cref="ToEcdsa"/> 呼び出し時に検証失敗として扱う。
/// </summary>
public sealed class Jwk
{
    [JsonProperty("kid")]
    public string? Kid { get; set; }

    [JsonProperty("kty")]
    public string? Kty { get; set; }

    [JsonProperty("crv")]
    public string? Crv { get; set; }

    [JsonProperty("alg")]
    public string? Alg { get; set; }

    [JsonProperty("use")]
    public string? Use { get; set; }

    [JsonProperty("x")]
    public string? X { get; set; }

    [JsonProperty("y")]
    public string? Y { get; set; }

    /// <summary>
    /// この JWK から <see cref="ECDsa"/>（公開鍵）オブジェクトを構築する。
    /// 構築した <see cref="ECDsa"/> は検証専用に使い、秘密鍵は持たせない。
    /// 呼び出し側は using 等で必ず Dispose する。
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// 未対応の kty/crv、または x/y 座標が欠けている場合。
    /// </exception>
    public ECDsa ToEcdsa()
    {
        // Checks run before any decoding so an unsupported key throws InvalidOperationException,
        // never a key built on the wrong curve.
        if (Kty != "EC")
        {
            throw new InvalidOperationException($"未対応の kty (expected=EC, actual={Kty})");
        }

        if (Crv != "P-256")
        {
            throw new InvalidOperationException($"未対応の crv (expected=P-256, actual={Crv})");
        }

        // Null or empty coordinates are rejected here because Base64UrlDecode would otherwise hand
        // an empty array to the EC point.
        if (string.IsNullOrEmpty(X) || string.IsNullOrEmpty(Y))
        {
            throw new InvalidOperationException("JWK の x / y 座標が欠落");
        }

        // Only Q is set and D stays null, so the resulting ECDsa holds the public key alone and
        // can verify but not sign.
        var ecParams = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Base64UrlDecode(X),
                Y = Base64UrlDecode(Y),
            },
        };

        return ECDsa.Create(ecParams);
    }

    /// <summary>
    /// Base64URL（パディングなし）を byte[] にデコードする。
    /// JWT の segment エンコーディングと同じ方式。
    /// </summary>
    private static byte[] Base64UrlDecode(string base64Url)
    {
        var s = base64Url.Replace('-', '+').Replace('_', '/');
        // Base64URL drops padding; a remainder of 2 needs "==", 3 needs "=", e.g. a 43-char P-256
        // coordinate becomes 44 chars. A remainder of 1 can never be valid.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
            case 0:
                break;
            default:
                throw new FormatException("Base64URL の長さが不正");
        }

        // Other bad characters still surface as FormatException from Convert.FromBase64String,
        // which ToEcdsa lets propagate.
        return Convert.FromBase64String(s);
    }
}
