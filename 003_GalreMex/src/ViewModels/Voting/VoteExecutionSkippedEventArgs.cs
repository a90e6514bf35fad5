/*
 * Tells subscribers that voting ended before anything was sent to IPAT, carrying the affected race
 * IDs, a display reason text and a structured reason code.
 */
using System;
using System.Collections.Generic;
using GalreMex.Services.Voting;

namespace GalreMex.ViewModels.Voting;

/// <summary>IPATへ渡る前に投票処理が終局したことを通知する引数。</summary>
public sealed class VoteExecutionSkippedEventArgs : EventArgs
{
    /// <summary>対象レースID群と理由テキストを受け取り要求情報を初期化する。</summary>
    public VoteExecutionSkippedEventArgs(
        IReadOnlyList<string> raceIds,
        string reason,
        VoteSkipReason reasonCode = VoteSkipReason.Unspecified)
    {
        RaceIds = raceIds ?? throw new ArgumentNullException(nameof(raceIds));
        Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        // Callers that give no code get VoteSkipReason.Unspecified; unlike the IDs and text, the
        // code is not checked.
        ReasonCode = reasonCode;
    }

    /// <summary>対象レースID群。</summary>
    public IReadOnlyList<string> RaceIds { get; }

    /// <summary>結果表示（理由）テキスト。</summary>
    public string Reason { get; }

    /// <summary>受理試行へ進まなかった構造化理由。</summary>
    public VoteSkipReason ReasonCode { get; }
}
