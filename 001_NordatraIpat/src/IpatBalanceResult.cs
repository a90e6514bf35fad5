/*
 * Carries the outcome of one balance query as an immutable value. The three factories cover the
 * fixed cases, and the public constructor lets a caller build an Unknown result that keeps the
 * process exit code but has no balance figures. Every figure is copied from the optional IpatStat,
 * so a result built without one has all of them null.
 */
namespace Nordatra.Ipat;

/// <summary>
/// IPAT 残高照会 (ipatgo.exe が出力する stat.ini) の結果。
/// 成功時だけ取扱い枠の各値を持ち、読めなかった値は null (0 ではない)。
/// </summary>
public sealed class IpatBalanceResult
{
    public IpatBalanceResult(VoteResultStatus status, string message, IpatStat? stat = null, int? exitCode = null)
    {
        Status = status;
        // A null message is stored as empty text, so Message is never null.
        Message = message ?? string.Empty;
        ExitCode = exitCode;
        QueriedAt = stat?.QueriedAt;
        TotalVoteAmount = stat?.TotalVoteAmount;
        TotalRepayment = stat?.TotalRepayment;
        DailyVoteAmount = stat?.DailyVoteAmount;
        DailyRepayment = stat?.DailyRepayment;
        LimitVoteAmount = stat?.LimitVoteAmount;
        LimitVoteCount = stat?.LimitVoteCount;
    }

    public VoteResultStatus Status { get; }
    public string Message { get; }
    public int? ExitCode { get; }
    public DateTime? QueriedAt { get; }
    public decimal? TotalVoteAmount { get; }
    public decimal? TotalRepayment { get; }
    public decimal? DailyVoteAmount { get; }
    public decimal? DailyRepayment { get; }

    /// <summary>投票可能金額 (購入限度額)。</summary>
    public decimal? LimitVoteAmount { get; }
    public int? LimitVoteCount { get; }

    /// <summary>照会の成否を確定できない結果 (例外・タイムアウト等)。</summary>
    public static IpatBalanceResult Indeterminate() =>
        new(VoteResultStatus.Unknown, "残高を確認できませんでした。時間をおいて再度照会してください。");

    /// <summary>ipatgo.exe が正常終了し stat.ini を読めた結果。</summary>
    public static IpatBalanceResult Succeeded(IpatStat stat) =>
        new(VoteResultStatus.Success, "残高を照会しました。", stat, 0);

    /// <summary>照会を開始する前に不備が確定した結果 (未導入・認証情報未登録・ゲート等)。</summary>
    public static IpatBalanceResult Failed(string message) =>
        new(VoteResultStatus.Failure, message);
}
