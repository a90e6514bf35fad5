/*
 * Holds the four IPAT login values as mutable strings that start empty, and checks them in two
 * stages. IsComplete rejects only blank fields. GetValidationError also enforces the exact length
 * and character class of each field and returns the message for the first field that fails.
 */
using System.Text.RegularExpressions;

namespace Nordatra.Ipat;

/// <summary>
/// IPAT ログイン情報 (INET-ID・加入者番号・暗証番号・P-ARS番号)。
/// <see cref="IIpatCredentialStore"/> が暗号化して保存し、ipatgo.exe の実行時にだけ渡す。
/// </summary>
public sealed class IpatCredentials
{
    public string InetId { get; set; } = string.Empty;

    public string KanyushaNumber { get; set; } = string.Empty;

    public string AnshoNumber { get; set; } = string.Empty;

    public string PArsNumber { get; set; } = string.Empty;

    /// <summary>4 項目すべてが入力済みかどうか。</summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(InetId)
        && !string.IsNullOrWhiteSpace(KanyushaNumber)
        && !string.IsNullOrWhiteSpace(AnshoNumber)
        && !string.IsNullOrWhiteSpace(PArsNumber);

    /// <summary>
    /// 保存前の検証。問題があれば利用者向けのメッセージ、無ければ null。
    /// INET-ID は英数字 8 桁、加入者番号は数字 8 桁、暗証番号・P-ARS番号は数字 4 桁。
    /// </summary>
    public string? GetValidationError()
    {
        // Blank fields are reported together before any format check, so a half-filled form gets
        // one message instead of a format error about the first field.
        if (!IsComplete)
            return "INET-ID・加入者番号・暗証番号・P-ARS番号をすべて入力してください。";
        // The anchored patterns reject surrounding spaces and full-width digits; for example "
        // 12345678" or "１２３４５６７８" fails here.
        if (!Regex.IsMatch(InetId, "^[A-Za-z0-9]{8}$"))
            return "INET-ID は英数字8桁で入力してください。";
        if (!Regex.IsMatch(KanyushaNumber, "^[0-9]{8}$"))
            return "加入者番号は数字8桁で入力してください。";
        if (!Regex.IsMatch(AnshoNumber, "^[0-9]{4}$"))
            return "暗証番号は数字4桁で入力してください。";
        if (!Regex.IsMatch(PArsNumber, "^[0-9]{4}$"))
            return "P-ARS番号は数字4桁で入力してください。";
        return null;
    }
}
