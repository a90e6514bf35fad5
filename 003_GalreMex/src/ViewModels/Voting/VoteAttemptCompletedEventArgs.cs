/*
 * Tells event subscribers that a vote attempt reached a final IPAT accept-or-reject result,
 * carrying the affected race IDs together with that result; the constructor rejects null for both.
 */
using System;
using System.Collections.Generic;

namespace GalreMex.ViewModels.Voting;

/// <summary>IPAT投票の受理/拒否判定が確定したことを表す通知。</summary>
public sealed class VoteAttemptCompletedEventArgs : EventArgs
{
    /// <summary>投票対象のレースIDとIPATの確定結果で通知を初期化する。</summary>
    public VoteAttemptCompletedEventArgs(IReadOnlyList<string> raceIds, Nordatra.Ipat.VoteResult result)
    {
        RaceIds = raceIds ?? throw new ArgumentNullException(nameof(raceIds));
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    /// <summary>投票対象のレースID群。</summary>
    public IReadOnlyList<string> RaceIds { get; }

    /// <summary>IPATからの確定結果。</summary>
    public Nordatra.Ipat.VoteResult Result { get; }
}
