/*
 * Pairs the races left after voting limits with the kinds of limit applied. WasReduced is true
 * whenever at least one kind is listed.
 */
namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票制限の適用結果。制限適用後の投票対象レース集合と、適用された制限を保持する。
    /// </summary>
    public sealed class VotingLimitResult
    {
        public VotingLimitResult(
            IReadOnlyList<VoteBatchRace> races,
            IReadOnlyList<VotingLimitKind> appliedLimits)
        {
            // Both lists are stored by reference as given, with no null checks.
            Races = races;
            AppliedLimits = appliedLimits;
        }

        /// <summary>制限適用後の投票対象レース集合。</summary>
        public IReadOnlyList<VoteBatchRace> Races { get; }

        /// <summary>適用された制限の種類。</summary>
        public IReadOnlyList<VotingLimitKind> AppliedLimits { get; }

        /// <summary>制限が 1 つ以上適用されたか。</summary>
        public bool WasReduced => AppliedLimits.Count > 0;
    }
}
