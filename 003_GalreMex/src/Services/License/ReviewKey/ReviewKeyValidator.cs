namespace GalreMex.Services.License.ReviewKey;

/// <summary>
/// 審査用キー (実行ファイル横の review.key) の検証。
/// 有効な審査用キーは配布元の署名を持つものだけで、その検証鍵はこのビルドに含まれない。
/// このため審査用キーは常に無効と判定され、審査用モード (全機能解禁) はこのビルドでは開かない。
/// </summary>
public sealed class ReviewKeyValidator
{
    /// <summary>
    /// <paramref name="keyFilePath"/> の審査用キーを <paramref name="appVersion"/> に対して検証する。
    /// </summary>
    public ReviewKeyValidationResult Validate(string keyFilePath, string appVersion)
    {
        return File.Exists(keyFilePath)
            ? ReviewKeyValidationResult.Invalid("審査用キーの署名を検証できません。")
            : ReviewKeyValidationResult.Invalid("審査用キーがありません。");
    }
}

/// <summary>審査用キーの検証結果。</summary>
public sealed record ReviewKeyValidationResult(bool IsValid, DateTime? ExpiresAt, string Reason)
{
    public static ReviewKeyValidationResult Invalid(string reason) => new(false, null, reason);
}
