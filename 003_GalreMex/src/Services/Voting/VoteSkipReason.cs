namespace GalreMex.Services.Voting;

/// <summary>投票が IPAT へ渡る前に見送られた理由。</summary>
public enum VoteSkipReason
{
    /// <summary>理由の指定なし。</summary>
    Unspecified,

    /// <summary>
    /// ユーザーが確認画面を閉じた。投票確認ダイアログを閉じる操作そのものであり、
    /// 送信中・送信後に閉じた場合は見送りとして記録しない。
    /// </summary>
    UserCanceled,

    /// <summary>JRA-VAN のメンテナンス中。</summary>
    UnderMaintenance,

    /// <summary>投票額上限が未設定。</summary>
    LimitsNotConfigured,

    /// <summary>複数の開催日にまたがる投票。</summary>
    MultipleKaisaiDates,

    /// <summary>投票額上限を確認できなかった。</summary>
    LimitValidationFailed,

    /// <summary>投票額上限の適用で投票額が 0 になった。</summary>
    LimitShrankToZero,

    /// <summary>発走時刻が変更された。</summary>
    RaceStartChanged,

    /// <summary>発走済み。</summary>
    RaceStarted,

    /// <summary>残高照会ができなかった。</summary>
    BalanceUnavailable,

    /// <summary>残高不足。</summary>
    InsufficientBalance,

    /// <summary>残高の予約に失敗した。</summary>
    BalanceReservationFailed,

    /// <summary>除外設定のレース。</summary>
    RaceExcluded,

    /// <summary>投票履歴を確認できない。</summary>
    HistoryUnavailable,

    /// <summary>提示後に重複の内容が変わった。</summary>
    DuplicateChanged,

    /// <summary>既に投票試行の記録がある。</summary>
    AlreadyAttempted,

    /// <summary>送信直前の安全確認に失敗した。</summary>
    SafetyCheckFailed,

    /// <summary>投票履歴を書き込めなかった。</summary>
    HistoryWriteFailed,
}
