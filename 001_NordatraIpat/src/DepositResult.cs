/*
 * Describes the outcome of one deposit run through the external ipatgo process and is built
 * through named factories. Failure, each time with a VoteFailureReason, is used only for problems
 * found before the process could have acted. Once the process may have run, the result is Unknown,
 * so it is never reported as a definite success or failure.
 */
namespace Nordatra.Ipat;

/// <summary>
/// IPAT入金 (ipatgo deposit) の実行結果。
/// </summary>
public sealed class DepositResult
{
    /// <summary>
    /// 入金結果。
    /// </summary>
    public VoteResultStatus Status { get; }

    /// <summary>表示用のメッセージ。</summary>
    public string Message { get; }

    /// <summary>起動に失敗した場合は null。</summary>
    public int? ExitCode { get; }

    /// <summary>診断ログの末尾。取得できない場合は null。</summary>
    public string? DiagnosticLogTail { get; }

    /// <summary>
    /// Only carried through from the caller; nothing here derives it or changes the status when it
    /// is true.
    /// </summary>
    public bool LockFileDetected { get; }

    /// <summary>Failure 結果の理由。該当しない場合は null。</summary>
    public VoteFailureReason? Reason { get; }

    public DepositResult(
        VoteResultStatus status,
        string message,
        int? exitCode,
        string? diagnosticLogTail = null,
        bool lockFileDetected = false,
        VoteFailureReason? reason = null)
    {
        Status = status;
        // A null message becomes empty, so Message is never null.
        Message = message ?? string.Empty;
        ExitCode = exitCode;
        DiagnosticLogTail = diagnosticLogTail;
        LockFileDetected = lockFileDetected;
        Reason = reason;
    }

    /// <summary>
    /// ipatgo の終了コードからビジネス結果を判定する。
    /// </summary>
    public static DepositResult FromExitCode(int exitCode, string? diagnosticLogTail = null, bool lockFileDetected = false)
    {
        // Only exit code 0 is Success. Any other code, e.g. 1, gives Unknown rather than Failure
        // and keeps the diagnostic log tail, which the success branch drops.
        if (exitCode == 0)
        {
            return new DepositResult(
                VoteResultStatus.Success,
                "入金処理が正常に実行されました。入金結果は残高照会または IPAT サイトで必ずご確認ください。",
                exitCode,
                lockFileDetected: lockFileDetected);
        }

        return new DepositResult(
            VoteResultStatus.Unknown,
            "入金結果を確認できませんでした。残高照会または IPAT サイトで直接ご確認ください。",
            exitCode,
            diagnosticLogTail,
            lockFileDetected);
    }

    /// <summary>
    /// ExitCode is null for every result not built from an exit code, timeouts included.
    /// </summary>
    public static DepositResult TimedOut(bool lockFileDetected = false) => new(
        VoteResultStatus.Unknown,
        "入金処理の応答がタイムアウトしました。入金結果が不明のため、残高照会または IPAT サイトで直接ご確認ください。",
        null,
        lockFileDetected: lockFileDetected);

    /// <summary>TempJson 作成・認証情報取得・TempFile 登録など、外部プロセス起動より前の準備が失敗した場合。</summary>
    public static DepositResult PreparationFailed() => new(
        VoteResultStatus.Failure,
        "入金処理の準備に失敗しました。ディスクの空き容量・アクセス権を確認してください。",
        null,
        reason: VoteFailureReason.StartFailed);

    /// <summary>外部プロセスを起動した後に予期しない例外が発生した場合。Unknown とし、成功・失敗とは断定しない。</summary>
    public static DepositResult PostStartFailure(bool lockFileDetected = false) => new(
        VoteResultStatus.Unknown,
        "入金処理の実行中に予期しないエラーが発生しました。入金が成立している可能性があるため、残高照会または IPAT サイトで直接ご確認ください。",
        null,
        lockFileDetected: lockFileDetected);

    /// <summary>実行中に利用者がキャンセルした場合。Unknown とし、成功と断定しない。</summary>
    public static DepositResult Canceled(bool lockFileDetected = false) => new(
        VoteResultStatus.Unknown,
        "入金処理をキャンセルしましたが、入金が成立している可能性があります。残高照会または IPAT サイトで直接ご確認ください。",
        null,
        lockFileDetected: lockFileDetected);

    /// <summary>
    /// None of these failure factories sets LockFileDetected, so it stays false for them.
    /// </summary>
    public static DepositResult NotInstalled() => new(
        VoteResultStatus.Failure,
        "ipatgo.exe が見つかりません。設定画面から導入してください。",
        null,
        reason: VoteFailureReason.NotInstalled);

    public static DepositResult MissingCredentials() => new(
        VoteResultStatus.Failure,
        "IPAT認証情報が未設定です。設定画面で登録してください。",
        null,
        reason: VoteFailureReason.MissingCredentials);

    public static DepositResult StartFailed() => new(
        VoteResultStatus.Failure,
        "ipatgo.exe の起動に失敗しました。設定画面でパスを確認してください。",
        null,
        reason: VoteFailureReason.StartFailed);

    public static DepositResult NotPermitted() => new(
        VoteResultStatus.Failure,
        "IPAT入金は Pro プラン限定の機能です。",
        null,
        reason: VoteFailureReason.NotPermitted);

    public static DepositResult ProcessUnconfirmed() => new(
        VoteResultStatus.Failure,
        "前回の ipatgo プロセスの終了を確認できていません。タスクマネージャーで ipatgo.exe が残っていないか確認し、アプリを再起動してください。",
        null,
        reason: VoteFailureReason.ProcessUnconfirmed);
}
