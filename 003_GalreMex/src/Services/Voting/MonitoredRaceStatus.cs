namespace GalreMex.Services.Voting;

/// <summary>投票監視中の 1 レースの状態。</summary>
public enum MonitoredRaceStatus
{
    /// <summary>投票待機中。</summary>
    Monitoring,

    /// <summary>馬体重の発表待ち。</summary>
    WaitingForHorseWeight,

    /// <summary>予測待ち。</summary>
    WaitingForPrediction,

    /// <summary>投票済み。</summary>
    Voted,

    /// <summary>自動投票を見送った。</summary>
    AutoVoteSkipped,

    /// <summary>締切を過ぎた。</summary>
    DeadlinePassed,

    /// <summary>プランで予想できないレース。</summary>
    LockedByPlan,

    /// <summary>モデルのフィルタで対象外。</summary>
    ModelFilterExcluded,

    /// <summary>ユーザーが除外した。</summary>
    ExcludedByUser,

    /// <summary>投票履歴を確認できない。</summary>
    HistoryUnavailable,

    /// <summary>レースが終了した。</summary>
    Concluded,

    /// <summary>レースが中止された。</summary>
    Cancelled,
}

/// <summary>投票済みレースの結果。</summary>
public enum MonitoredRaceVoteOutcome
{
    /// <summary>投票済みでない。</summary>
    NotApplicable,

    /// <summary>結果未確定。</summary>
    Unresolved,

    /// <summary>投票試行の結果を確認中。</summary>
    AttemptPending,

    /// <summary>的中 (払戻確定)。</summary>
    Hit,

    /// <summary>的中 (払戻額未確定)。</summary>
    HitPendingPayout,

    /// <summary>不的中。</summary>
    Miss,

    /// <summary>返還。</summary>
    Refunded,

    /// <summary>払戻なし。</summary>
    NoPayout,

    /// <summary>結果表示に対応しない券種。</summary>
    UnsupportedTicketType,

    /// <summary>投票試行の結果確認中で、的中の可能性がある。</summary>
    WinAttemptPending,
}

/// <summary>投票済みの 1 券の結果。</summary>
public enum MonitoredRaceTicketOutcome
{
    /// <summary>結果未確定。</summary>
    Unresolved,

    /// <summary>的中。</summary>
    Hit,

    /// <summary>不的中。</summary>
    Miss,

    /// <summary>返還。</summary>
    Refunded,

    /// <summary>結果表示に対応しない券種。</summary>
    UnsupportedTicketType,
}
