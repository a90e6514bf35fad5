namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 投票履歴から抽出した実購入の単勝買い目
/// </summary>
public sealed class ActualVoteInfo
{
    /// <summary>
    /// 馬番
    /// </summary>
    public int HorseNum { get; init; }

    /// <summary>
    /// 金額
    /// </summary>
    public decimal Amount { get; init; }
}
