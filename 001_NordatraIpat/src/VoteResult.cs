namespace Nordatra.Ipat;

/// <summary>
/// ipatgo.exe による投票処理の結果種別。
///
/// 結果モーダルの「成功／失敗／結果不明」の3状態に対応する。
/// </summary>
public enum VoteResultStatus
{
    /// <summary>終了コード = 0 (投票処理が最後まで正常に実行された)。</summary>
    Success,

    /// <summary>投票処理を実行しないまま失敗が確定した。</summary>
    Failure,

    /// <summary>
    /// 結果不明 — 結果を確定できない状態。
    /// タイムアウト・キャンセル・実行中の想定外障害・ipatgo が非0終了した場合が含まれる。
    /// この状態では利用者に「IPAT サイトで確認してください」と
    /// 明確に伝え、推測による再試行を促さないこと。
    /// </summary>
    Unknown
}

/// <summary>
/// 投票処理が失敗・結果不明となった理由の分類。呼び出し側のポイント記録判定に使う。
/// </summary>
public enum VoteFailureReason
{
    /// <summary>
    /// Every member of this enum is listed in IsNeverExecutedReason. A new member that can occur
    /// after a send has started must be left out of that list, or point recording would wrongly
    /// treat such a vote as never sent.
    /// </summary>
    NotInstalled,
    MissingCredentials,
    StartFailed,
    NotPermitted,
    DuplicateTickets,
    AmountLimitExceeded,
    /// <summary>直前の投票で起動した ipatgo.exe の終了を確認できていない。</summary>
    ProcessUnconfirmed,
}

/// <summary>
/// ipatgo.exe による投票処理の、結果モーダルおよびカートのライフサイクルの
/// 状態遷移に対応する結果。UI 側のモーダル制御を疎結合に
/// するため、純粋な値として定義する。
/// </summary>
public sealed class VoteResult
{
    /// <summary>
    /// <see cref="VoteFailureReason"/> のうち、外部投票サイトへの送信試行の
    /// 前に止まるもの。呼び出し側 (ポイント記録判定) がこれを「投票はされていない」
    /// と確定するために使う。定義済みの理由はすべて該当する。
    /// </summary>
    public static bool IsNeverExecutedReason(VoteFailureReason reason) =>
        reason is VoteFailureReason.NotInstalled
            or VoteFailureReason.MissingCredentials
            or VoteFailureReason.NotPermitted
            or VoteFailureReason.DuplicateTickets
            or VoteFailureReason.AmountLimitExceeded
            or VoteFailureReason.ProcessUnconfirmed
            or VoteFailureReason.StartFailed;

    /// <summary>
    /// Builds a plain value and does no validation, so each factory below decides which status,
    /// message and reason go together. Only Failure results from these factories carry a Reason;
    /// Success and Unknown always leave it null.
    /// </summary>
    public VoteResult(
        VoteResultStatus status,
        string message,
        int? exitCode,
        string? diagnosticLogTail = null,
        bool lockFileDetected = false,
        VoteFailureReason? reason = null)
    {
        Status = status;
        // A null message becomes an empty string, so the modal can always show Message without a
        // null check.
        Message = message ?? string.Empty;
        ExitCode = exitCode;
        DiagnosticLogTail = diagnosticLogTail;
        LockFileDetected = lockFileDetected;
        Reason = reason;
    }

    /// <summary>
    /// Success, Failure or Unknown. Callers must treat Unknown as "may have been sent" and never
    /// retry automatically.
    /// </summary>
    public VoteResultStatus Status { get; }

    /// <summary>モーダルに表示するメッセージ本文。</summary>
    public string Message { get; }

    /// <summary>
    /// 終了コード。未取得の場合は null。
    /// </summary>
    public int? ExitCode { get; }

    /// <summary>
    /// 診断ログ (tmp/d9m2_log.txt) の末尾抜粋。取得済みなら抜粋テキスト、
    /// 未取得・取得不能なら null。
    /// </summary>
    public string? DiagnosticLogTail { get; }

    /// <summary>ロックファイル (d9m2.lck) の残存が検出されたか。</summary>
    public bool LockFileDetected { get; }

    /// <summary>
    /// 失敗の理由。成功時・結果不明時は null。
    /// </summary>
    public VoteFailureReason? Reason { get; }

    /// <summary>
    /// 呼び出し側 (「購入記録」ボタン制御) 向けの判定。
    /// <see cref="VoteResultStatus.Failure"/> のうち、<see cref="IsNeverExecutedReason"/> が真の理由を
    /// 持つ場合だけ true。<see cref="Reason"/> が null ・
    /// <see cref="VoteResultStatus.Unknown"/> の結果では false を返す。
    /// </summary>
    public bool IsNeverExecuted =>
        Status == VoteResultStatus.Failure
        && Reason is { } reason
        && IsNeverExecutedReason(reason);

    /// <summary>
    /// ipatgo.exe の終了コードから判定する。
    /// 呼び出し側が終了コードを確定できないケース (起動失敗・タイムアウト等) は
    /// このメソッドではなく他のファクトリを使うこと。
    /// 非0終了は失敗コードを区別せず <see cref="VoteResultStatus.Unknown"/> (結果不明) に倒し、
    /// 推測による再試行を防ぐ。
    /// </summary>
    public static VoteResult FromExitCode(int exitCode, string? diagnosticLogTail = null, bool lockFileDetected = false)
    {
        // Only exit code 0 counts as success. Every other code, including negative ones, falls
        // through to Unknown.
        if (exitCode == 0)
        {
            // The success result passes null for the diagnostic log tail even if the caller
            // supplied one, so the tail only shows up on Unknown results.
            return new VoteResult(
                VoteResultStatus.Success,
                "投票処理が正常に実行されました。",
                exitCode,
                null,
                lockFileDetected);
        }

        // 非0終了: 失敗コードに該当しうる場合も該当しない場合も、
        // 結果不明として扱い、推測による再試行を防ぐ。
        return new VoteResult(
            VoteResultStatus.Unknown,
            "投票結果を確認できませんでした。IPATサイトで直接ご確認ください。",
            exitCode,
            diagnosticLogTail,
            lockFileDetected);
    }

    /// <summary>応答タイムアウト。投票結果を推測しない。</summary>
    public static VoteResult TimedOut(bool lockFileDetected = false) =>
        new(
            VoteResultStatus.Unknown,
            "投票処理の応答がタイムアウトしました。投票結果が不明のため、IPATサイトで直接ご確認ください。",
            exitCode: null,
            diagnosticLogTail: null,
            lockFileDetected: lockFileDetected);

    /// <summary>
    /// ipatgo.exe が未導入 (ファイル不存在)。
    /// </summary>
    public static VoteResult NotInstalled() =>
        new(VoteResultStatus.Failure, "ipatgo.exe が見つかりません。設定画面から導入してください。", null, null, false, VoteFailureReason.NotInstalled);

    /// <summary>IPAT 認証情報が未登録。</summary>
    public static VoteResult MissingCredentials() =>
        new(VoteResultStatus.Failure, "IPAT認証情報が未設定です。設定画面で登録してください。", null, null, false, VoteFailureReason.MissingCredentials);

    /// <summary>ipatgo.exe の起動に失敗 (パスが存在しない・権限不正等)。</summary>
    public static VoteResult StartFailed() =>
        new(VoteResultStatus.Failure, "ipatgo.exe の起動に失敗しました。設定画面でパスを確認してください。", null, null, false, VoteFailureReason.StartFailed);

    /// <summary>
    /// 一時ファイル・認証情報保護パスの準備中に起きた失敗 (ディスクが満杯で書き込みに
    /// 失敗した等、通常起こらないが到達しうる状態)。プロセスを起動していないため、
    /// <see cref="StartFailed"/> と同じく「確実に送信されていない失敗」として扱える。
    /// </summary>
    public static VoteResult PreparationFailed() =>
        new(VoteResultStatus.Failure, "投票データの準備に失敗しました。ディスクの空き容量・アクセス権を確認してください。", null, null, false, VoteFailureReason.StartFailed);

    /// <summary>
    /// 投票 (外部への送信) の試行を、実行ゲートで阻止した結果 (IPAT 自動投票は Pro 限定)。
    /// プロセスを起動していないため、<see cref="NotInstalled"/> 系と同じく
    /// 「確実に送信されていない失敗」として扱える。
    /// </summary>
    public static VoteResult NotPermitted() =>
        new(VoteResultStatus.Failure, IpatGateMessages.VotingNotPermitted, null, null, false, VoteFailureReason.NotPermitted);

    /// <summary>
    /// Failure before launch. Callers use this when two tickets in one submission would produce the
    /// same CSV line.
    /// </summary>
    public static VoteResult DuplicateTickets() =>
        new(VoteResultStatus.Failure, "同一の買い目が重複しています。投票内容を確認してください。", null, null, false, VoteFailureReason.DuplicateTickets);

    /// <summary>
    /// The limit shown in the message comes from VoteTicket.MaxTotalAmount, so changing that
    /// constant also changes the text, for example "1,000,000円".
    /// </summary>
    public static VoteResult AmountLimitExceeded() =>
        new(VoteResultStatus.Failure, $"投票の合計金額が上限 ({VoteTicket.MaxTotalAmount:N0}円) を超えています。買い目または金額を減らしてください。", null, null, false, VoteFailureReason.AmountLimitExceeded);

    /// <summary>
    /// プロセスの起動に成功した後に投票データの書き込み・検証を進められなかった場合。
    /// 送信への影響を確認できないものとして <see cref="VoteResultStatus.Unknown"/> に倒す。
    /// </summary>
    public static VoteResult PostStartFailure(bool lockFileDetected = false) =>
        new(
            VoteResultStatus.Unknown,
            "投票処理の実行中に予期しないエラーが発生しました。投票が成立している可能性があるため、IPATサイトで直接ご確認ください。",
            exitCode: null,
            diagnosticLogTail: null,
            lockFileDetected: lockFileDetected)
        ;

    /// <summary>
    /// 直前の投票で起動した前プロセスの終了を確認できなかった場合 (プロセスを起動せず、
    /// 失敗が確定する状態)。
    /// </summary>
    public static VoteResult ProcessUnconfirmed() =>
        new(VoteResultStatus.Failure, "前回の ipatgo プロセスの終了を確認できていません。タスクマネージャーで ipatgo.exe が残っていないか確認し、アプリを再起動してください。", null, null, false, VoteFailureReason.ProcessUnconfirmed);

    /// <summary>
    /// ユーザーによるキャンセル。投票が成立した可能性が残るものとして
    /// <see cref="VoteResultStatus.Unknown"/> に倒す。
    /// </summary>
    public static VoteResult Canceled(bool lockFileDetected = false) =>
        new(
            VoteResultStatus.Unknown,
            "投票処理をキャンセルしましたが、投票が成立している可能性があります。IPATサイトで直接ご確認ください。",
            exitCode: null,
            diagnosticLogTail: null,
            lockFileDetected: lockFileDetected)
        ;
}
