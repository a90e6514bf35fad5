namespace GalreMex.Services.Voting;

/// <summary>投票額上限の種類。</summary>
public enum VotingLimitKind
{
    /// <summary>1点あたりの上限。</summary>
    PerTicket,

    /// <summary>1レースあたりの上限。</summary>
    PerRace,

    /// <summary>1日あたりの上限。</summary>
    PerDay,
}
