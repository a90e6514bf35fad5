/*
 * Carries data into and out of win-vote planning. A candidate holds a horse number, name, odds and
 * an already decided stake, and a plan item pairs an IPAT VoteTicket with the horse name and odds.
 */
using Nordatra.Ipat;

namespace GalreMex.Services.Staking;

/// <summary>
/// 単勝投票プランの 1 候補（確定済みの推奨額を持ち込む）。
/// </summary>
public readonly struct TanshoStakeCandidate
{
    public int HorseNum { get; }
    public string HorseName { get; }
    public decimal? Odds { get; }
    public decimal? RecommendedStake { get; }

    public TanshoStakeCandidate(int horseNum, string horseName, decimal? odds, decimal? recommendedStake)
    {
        HorseNum = horseNum;
        // The type is a struct, so default(TanshoStakeCandidate) bypasses this constructor and
        // leaves HorseName null.
        HorseName = horseName ?? string.Empty;
        Odds = odds;
        RecommendedStake = recommendedStake;
    }
}

/// <summary>
/// 単勝投票プランの 1 行。
/// </summary>
public sealed class TanshoVotePlanItem
{
    /// <summary>投票チケット。</summary>
    public VoteTicket Ticket { get; }

    /// <summary>出走馬名。</summary>
    public string HorseName { get; }

    /// <summary>オッズ（未取得時は null）。</summary>
    public decimal? Odds { get; }

    public TanshoVotePlanItem(VoteTicket ticket, string horseName, decimal? odds)
    {
        // A plan item cannot exist without a ticket, while a null name becomes empty.
        Ticket = ticket ?? throw new System.ArgumentNullException(nameof(ticket));
        HorseName = horseName ?? string.Empty;
        Odds = odds;
    }
}
