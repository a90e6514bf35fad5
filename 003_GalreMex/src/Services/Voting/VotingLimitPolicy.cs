/*
 * Finds one shared scaling ratio from whichever configured limits are exceeded, then rebuilds the
 * races with scaled ticket amounts. When no limit is exceeded, the input list is returned as is
 * with an empty applied list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordatra.Ipat;

namespace GalreMex.Services.Voting;

/// <summary>
/// 投票額上限 (<see cref="VotingLimitSettings"/>) の適用。
/// 上限を超えるときは、全ての買い目の金額を同じ比率で縮小し (配分の比を保つ)、100 円単位に切り下げる。
/// 100 円未満になった買い目は外し、買い目の残らないレースも外す。
/// </summary>
public static class VotingLimitPolicy
{
    private const int Unit = 100;

    /// <param name="races">投票対象のレース。</param>
    /// <param name="limits">投票額上限 (null の上限は制限なし)。</param>
    /// <param name="alreadyVotedToday">同じ開催日に投票済みの金額 (1 日上限の計算に使う)。</param>
    public static VotingLimitResult Apply(IReadOnlyList<VoteBatchRace> races, VotingLimitSettings limits, long alreadyVotedToday)
    {
        ArgumentNullException.ThrowIfNull(races);
        ArgumentNullException.ThrowIfNull(limits);

        var ratio = 1m;
        var applied = new List<VotingLimitKind>();

        // Each exceeded limit lowers ratio to limit/amount, so the strictest one wins; a 1,000-yen
        // race limit against a 2,500-yen race gives 0.4. A negative limit is clamped to 0, which
        // drops every ticket.
        void Consider(VotingLimitKind kind, decimal limit, decimal amount)
        {
            if (amount <= limit) return;
            applied.Add(kind);
            ratio = Math.Min(ratio, amount > 0 ? Math.Max(limit, 0m) / amount : 0m);
        }

        var tickets = races.SelectMany(r => r.Tickets).ToList();
        if (limits.MaxPerTicket is int perTicket && tickets.Count > 0)
            Consider(VotingLimitKind.PerTicket, perTicket, tickets.Max(t => t.Amount));
        if (limits.MaxPerRace is int perRace && races.Count > 0)
            Consider(VotingLimitKind.PerRace, perRace, races.Max(r => r.Tickets.Sum(t => (decimal)t.Amount)));
        if (limits.MaxPerDay is int perDay)
            Consider(VotingLimitKind.PerDay, perDay - alreadyVotedToday, tickets.Sum(t => (decimal)t.Amount));

        if (applied.Count == 0)
        {
            return new VotingLimitResult(races, applied);
        }

        var reduced = new List<VoteBatchRace>();
        foreach (var race in races)
        {
            // At ratio 0.4, 500 becomes 200, and 300 becomes 120, which floors to 100. 200 becomes
            // 80, which floors to 0, so that ticket is dropped. Flooring can leave the total below
            // the limit.
            var scaled = race.Tickets
                .Select(t => (Ticket: t, Amount: (int)(Math.Floor(t.Amount * ratio / Unit) * Unit)))
                .Where(x => x.Amount >= Unit)
                .Select(x => new VoteTicket(x.Ticket.KaisaiDate, x.Ticket.JyoCd, x.Ticket.RaceNum, x.Ticket.TicketType, x.Ticket.Combination, x.Amount))
                .ToList();
            if (scaled.Count > 0)
            {
                reduced.Add(new VoteBatchRace(race.RaceId, race.RaceLabel, race.RaceStartTime, scaled));
            }
        }

        return new VotingLimitResult(reduced, applied);
    }
}
