/*
 * Filled by IpatStatIni.Parse, where each property stays null when its key is absent or its value
 * fails to parse, so null means unknown rather than zero.
 */
namespace Nordatra.Ipat;

/// <summary>
/// 投票後や再確認ボタン操作後に出力される stat.ini から取得できる取扱い枠。
/// 一部キーが欠ける出力を読めるように、すべて任意項目として扱う。
/// </summary>
public sealed class IpatStat
{
    public DateTime? QueriedAt { get; set; }
    public decimal? TotalVoteAmount { get; set; }
    public decimal? TotalRepayment { get; set; }
    public decimal? DailyVoteAmount { get; set; }
    public decimal? DailyRepayment { get; set; }
    public decimal? LimitVoteAmount { get; set; }
    public int? LimitVoteCount { get; set; }
}
