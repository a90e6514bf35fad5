/*
 * Turns one race's staking candidates into a list of win-bet vote plan items, one per candidate
 * whose stake survives rounding and the cap. Each stake is floored to a multiple of
 * KellyStakeCalculator.MinUnit and dropped if it falls below that unit or above MaxStakeAmount.
 * The stake is then turned into a VoteTicket, and a candidate whose ticket construction throws is
 * logged and skipped. The result keeps candidate order and is empty for null input.
 */
using System;
using System.Collections.Generic;
using Nordatra.Ipat;
using GalreMex.Services.Voting;
using Serilog;

namespace GalreMex.Services.Staking
{
    /// <summary>
    /// TanshoStakeCandidate 列から VotePlanItem(VoteTicket+推定オッズ) の投票予定リストを構築する。
    /// </summary>
    public static class TanshoVotePlanBuilder
    {
        /// <summary>
        /// The per-horse cap in yen, compared against the stake after rounding.
        /// </summary>
        private const int MaxStakeAmount = 1000000;

        public static IReadOnlyList<TanshoVotePlanItem> Build(
            string raceId,
            string kaisaiDate,
            string jyoCd,
            int raceNum,
            IReadOnlyList<TanshoStakeCandidate> candidates)
        {
            var plan = new List<TanshoVotePlanItem>();
            // Null input returns an empty list rather than null, so callers can iterate without a
            // check.
            if (candidates == null)
            {
                return plan;
            }

            foreach (TanshoStakeCandidate c in candidates)
            {
                // 防御として補正:
                // 100円単位の整数に切り捨て、0 以下はスキップ。
                if (!c.RecommendedStake.HasValue || c.RecommendedStake.Value <= 0m)
                {
                    continue;
                }

                // For example, if MinUnit is 100, a stake of 1,250.7 becomes floor(12.507) × 100 =
                // 1,200.
                decimal rounded = Math.Floor(c.RecommendedStake.Value / KellyStakeCalculator.MinUnit) * KellyStakeCalculator.MinUnit;
                // This catches positive stakes smaller than one unit; with a unit of 100, a stake
                // of 80 floors to 0 and is skipped.
                if (rounded < KellyStakeCalculator.MinUnit)
                {
                    continue;
                }

                // 投票上限を超える推奨賭け金はスキップ。
                if (rounded > MaxStakeAmount)
                {
                    Log.Warning("推奨賭け金が上限 ({MaxAmount:N0}円) を超えるため1頭スキップします (RaceId={RaceId})",
                        MaxStakeAmount, raceId);
                    continue;
                }

                // The cap keeps the value within int range, and the floor has already removed any
                // fraction.
                int amount = (int)rounded;

                // VoteTicket 構築は kaisaiDate 等の入力値次第で例外を投げうる。1頭の構築失敗で
                // プラン構築全体を落とさないよう、個別にガードしてスキップする。
                try
                {
                    var ticket = new VoteTicket(
                        kaisaiDate,
                        jyoCd,
                        raceNum,
                        TicketType.Tansho,
                        c.HorseNum,
                        amount);
                    // The candidate's odds are carried along unchanged as the estimate shown with
                    // the ticket.
                    plan.Add(new TanshoVotePlanItem(ticket, c.HorseName, c.Odds));
                }
                catch (Exception ex)
                {
                    // Only the race ID is logged, not the horse, and the loop moves on to the next
                    // candidate.
                    VotingLog.WarningWithoutDetails(ex, "投票予定の構築に失敗した馬をスキップしました (RaceId={RaceId})", raceId);
                }
            }

            // The list may hold fewer items than there were candidates, or none at all.
            return plan;
        }
    }
}
