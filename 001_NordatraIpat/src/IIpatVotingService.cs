namespace Nordatra.Ipat;

/// <summary>
/// IPAT 投票サービス (ipatgo.exe CLI)。
/// </summary>
public interface IIpatVotingService
{
    /// <summary>
    /// 複数の買い目をまとめて送信する。
    ///
    /// <para>
    /// 送信前に <see cref="IIpatCredentialStore"/> と ipatgo.exe の配置を確認し、
    /// 不備なら <c>VoteResultStatus.Failure</c> を返す。
    /// </para>
    /// </summary>
    /// <param name="tickets">
    /// 送信する買い目の並び。1件ごとに <see cref="VoteTicket.ToIpatGoDataString"/> の1行 CSV となる。
    /// </param>
    /// <param name="ct">キャンセル要求を伝えるトークン。</param>
    Task<VoteResult> SubmitAsync(IReadOnlyList<VoteTicket> tickets, CancellationToken ct = default);

    /// <summary>
    /// WIN5 の買い目を送信する。
    /// </summary>
    /// <param name="ticket">
    /// WIN5 の買い目。<see cref="Win5VoteTicket.ToIpatGoDataString"/> の1行 CSV となる。
    /// </param>
    /// <param name="ct">キャンセル要求を伝えるトークン。</param>
    Task<VoteResult> SubmitWin5Async(Win5VoteTicket ticket, CancellationToken ct = default);

    /// <summary>
    /// IPAT 口座残高を取得する。
    /// </summary>
    /// <param name="ct">キャンセル要求を伝えるトークン。</param>
    Task<IpatBalanceResult> QueryBalanceAsync(CancellationToken ct = default);
}

/// <summary>
/// ipatgo.exe を使う操作の共通メッセージ (未導入・Pro プラン限定による実行ゲート)。
/// </summary>
public static class IpatGateMessages
{
    /// <summary>
    /// The same text as the message in VoteResult.NotInstalled. Keep the two in sync if either one
    /// changes.
    /// </summary>
    public const string IpatGoNotInstalled = "ipatgo.exe が見つかりません。設定画面から導入してください。";
    /// <summary>
    /// Used by VoteResult.NotPermitted as its modal message, so editing it changes what users see
    /// when the Pro-only gate blocks a vote.
    /// </summary>
    public const string VotingNotPermitted = "IPAT への投票は Pro プラン限定の機能です。";
}
