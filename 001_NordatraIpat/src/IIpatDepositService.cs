namespace Nordatra.Ipat;

/// <summary>
/// IPAT 入金処理サービス (ipatgo.exe の入金機能)。IPAT ログインに認証情報3点が必要。
/// </summary>
public interface IIpatDepositService
{
    /// <summary>
    /// ipatgo.exe による入金処理を実行する。
    /// </summary>
    /// <param name="amount">入金金額 (円)。</param>
    /// <param name="ct">キャンセル要求を伝えるトークン。</param>
    Task<DepositResult> DepositAsync(int amount, CancellationToken ct = default);
}
