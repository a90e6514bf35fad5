/*
 * Holds one race ID with its tickets. The constructor rejects a blank race ID, a null list and an
 * empty list, then keeps the caller's list reference as given.
 */
using System.Diagnostics.CodeAnalysis;

namespace Nordatra.Ipat;

/// <summary>
/// 1回の IPAT 投票操作に含める、レースごとの買い目の入力。
/// 複数レースをまとめて投票する場合にレースごとに1件置く。
/// </summary>
public sealed class VoteHistoryBatchItem
{
    public VoteHistoryBatchItem(string raceId, IReadOnlyList<VoteTicket> tickets)
    {
        if (string.IsNullOrWhiteSpace(raceId))
        {
            throw new ArgumentException("raceId を指定してください。", nameof(raceId));
        }
        if (tickets is null)
        {
            throw new ArgumentNullException(nameof(tickets));
        }
        if (tickets.Count == 0)
        {
            throw new ArgumentException("買い目を1件以上指定してください。", nameof(tickets));
        }
        RaceId = raceId;
        Tickets = tickets;
    }

    public string RaceId { get; }

    public IReadOnlyList<VoteTicket> Tickets { get; }
}
