/*
 * Pairs a bet-slip entry with its allocated amount and issues the matching vote ticket.
 */
using Nordatra.Ipat;

namespace GalreMex.Services.Voting;

/// <summary>
/// 買い目明細へ金額を配分した発行単位。
/// </summary>
public sealed record BetSlipAllocatedLine(BetSlipEntry Entry, int Amount)
{
    public VoteTicket CreateTicket() => Entry.CreateTicket(Amount);
}
