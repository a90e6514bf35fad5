/*
 * One immutable row of the monitored-race table. The constructor replaces null text and details
 * with empty values. It precomputes the display text from the status, outcome, payout and refund,
 * and it derives whether the exclusion toggle can be clicked from the status alone. Equality and
 * hashing are overridden so that ticket details compare by ordered content. Two rows built from
 * the same data therefore compare equal, and a change to any ticket line makes them differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordatra.Ipat;

namespace GalreMex.Services.Voting;

/// <summary>
/// 投票モニタリング画面の「監視・実験対象レース」テーブル1行分。
/// 監視対象セッションのレース状態・投票有無を集約した値を保持する不変レコードで、
/// コアはWPF非依存(View固有の型へ直接結合しない)方針を保ち、View層の
/// <see cref="RaceMonitoringViewModel"/> の<c>RaceSummary</c> へこの型をそのまま渡して使う。
/// </summary>
public sealed record MonitoredRaceSummary
{
    /// <summary>対象レースのID。</summary>
    public string RaceId { get; }

    /// <summary>表示用のレース識別ラベル(<see cref="SchedulePageViewModel.GetRaceLabel"/>と同じ<c>NN:NN  場名 レース番</c>形式)。</summary>
    public string RaceLabel { get; }

    /// <summary>レース発走予定時刻。<see cref="RaceMonitoringSchedule.SortRaceIds"/>に渡すための値でもある。</summary>
    public DateTime? StartTime { get; }

    /// <summary>当該レースで記録済みの購入チケット枚数(0で「未投票」を表す)。</summary>
    public int TicketCount { get; }

    /// <summary>記録済みチケットの合計購入金額。未投票時は0。</summary>
    public decimal TotalAmount { get; }

    /// <summary>レース単位の状態。</summary>
    public MonitoredRaceStatus Status { get; }

    /// <summary><see cref="Status"/>と<see cref="VoteOutcome"/>から決まる状態の表示用日本語。</summary>
    public string StatusText { get; }

    /// <summary>自動投票の発火・再試行・時刻トリガ対象に含める(<c>true</c>)か、除外中(<c>false</c>)か。監視表示は除外中でも継続する。</summary>
    public bool IsExclusionToggleEnabledPlaceholder => IsExclusionToggleEnabled;

    /// <summary>自動投票の発火・再試行・時刻トリガ対象に含める(<c>true</c>)か、除外中(<c>false</c>)か。監視表示は除外中でも継続する。</summary>
    public bool IsIncludedInVoting { get; }

    /// <summary>
    /// 操作列の「除外/除外解除」部分が実際にクリック可能か。
    /// 投票済・締切超過・終了・中止など、除外を切り替えても投票に影響しない状態のときは<c>false</c>。
    /// </summary>
    public bool IsExclusionToggleEnabled { get; }

    /// <summary>
    /// 当該レースの買い目明細(券種・組番・馬名・オッズ・金額)。
    /// 指定が無いレースでは空配列。
    /// </summary>
    public IReadOnlyList<MonitoredRaceTicketDetail> TicketDetails { get; }

    /// <summary>レース単位の集約結果。</summary>
    public MonitoredRaceVoteOutcome VoteOutcome { get; }

    /// <summary>払戻済みレースの集約払戻額。非払戻状態では<c>null</c>。</summary>
    public int? TotalPayoutAmount { get; }

    /// <summary>払戻済みレースに含まれる返還額。</summary>
    public int TotalRefundAmount { get; }

    /// <summary>
    /// 監視対象レース行の値を指定して初期化する。
    /// </summary>
    public MonitoredRaceSummary(
        string raceId,
        string raceLabel,
        DateTime? startTime,
        int ticketCount,
        decimal totalAmount,
        MonitoredRaceStatus status,
        bool isIncludedInVoting = true,
        IReadOnlyList<MonitoredRaceTicketDetail>? ticketDetails = null,
        MonitoredRaceVoteOutcome voteOutcome = MonitoredRaceVoteOutcome.NotApplicable,
        int? totalPayoutAmount = null,
        int totalRefundAmount = 0)
    {
        // Null id and label become empty strings, so comparisons and display never meet null.
        RaceId = raceId ?? string.Empty;
        RaceLabel = raceLabel ?? string.Empty;
        StartTime = startTime;
        TicketCount = ticketCount;
        TotalAmount = totalAmount;
        Status = status;
        VoteOutcome = voteOutcome;
        TotalPayoutAmount = totalPayoutAmount;
        TotalRefundAmount = totalRefundAmount;
        // Computed once; because every input is immutable, the text cannot go stale.
        StatusText = GetStatusText(status, voteOutcome, totalPayoutAmount, totalRefundAmount);
        IsIncludedInVoting = isIncludedInVoting;
        // 投票の可否が既に決まった状態では除外切替自体を無効化する。
        IsExclusionToggleEnabled = status is not (
            MonitoredRaceStatus.Voted or
            MonitoredRaceStatus.DeadlinePassed or
            MonitoredRaceStatus.Concluded or
            MonitoredRaceStatus.Cancelled or
            MonitoredRaceStatus.AutoVoteSkipped or
            MonitoredRaceStatus.LockedByPlan or
            MonitoredRaceStatus.ModelFilterExcluded or
            MonitoredRaceStatus.HistoryUnavailable);
        // Null details become an empty array, so Equals and GetHashCode can enumerate without a
        // null check.
        TicketDetails = ticketDetails ?? [];
    }

    /// <summary>
    /// <see cref="MonitoredRaceStatus"/>(と投票済みのときの<see cref="MonitoredRaceVoteOutcome"/>)単体から
    /// 一意に決まる表示用日本語。<see cref="RaceMonitoringViewModel"/>の<c>ToMonitoredRaceStatusText</c>と
    /// 1対1で対応させ(同じ日本語同士を保ち)、View固有ロジック/コア側の結果が食い違わないようにする。
    /// </summary>
    private static string GetStatusText(
        MonitoredRaceStatus status,
        MonitoredRaceVoteOutcome voteOutcome,
        int? totalPayoutAmount,
        int totalRefundAmount)
    {
        // Voted with outcome Hit, payout 2000 and refund 100 gives "的中 (払戻 2,000円 + 返還 100円)"
        // under a comma-grouping culture; with refund 0 the return part is dropped. Any status not
        // listed yields an empty string, and any Voted outcome not listed yields "投票済み".
        var prefix = status switch
        {
            MonitoredRaceStatus.HistoryUnavailable => "履歴確認不能",
            MonitoredRaceStatus.WaitingForHorseWeight or MonitoredRaceStatus.WaitingForPrediction => "予測待機中",
            MonitoredRaceStatus.Monitoring => "投票待機中",
            MonitoredRaceStatus.AutoVoteSkipped => "自動投票見送り",
            MonitoredRaceStatus.Voted => voteOutcome switch
            {
                MonitoredRaceVoteOutcome.Hit => totalRefundAmount > 0
                    ? $"的中 (払戻 {totalPayoutAmount:N0}円 + 返還 {totalRefundAmount:N0}円)"
                    : $"的中 (払戻 {totalPayoutAmount:N0}円)",

                MonitoredRaceVoteOutcome.HitPendingPayout => totalRefundAmount > 0
                    ? $"的中 (払戻確定待ち + 返還 {totalRefundAmount:N0}円)"
                    : "的中 (払戻確定待ち)",

                MonitoredRaceVoteOutcome.Miss => "不的中",
                MonitoredRaceVoteOutcome.Refunded => "返還",
                MonitoredRaceVoteOutcome.AttemptPending => "結果確認中",
                MonitoredRaceVoteOutcome.UnsupportedTicketType => "結果表示対象外 (未対応)",
                _ => "投票済み"
            },
            MonitoredRaceStatus.DeadlinePassed => "締切超過",
            MonitoredRaceStatus.LockedByPlan => "プラン制限中",
            MonitoredRaceStatus.ModelFilterExcluded => "モデル対象外",
            MonitoredRaceStatus.ExcludedByUser => "除外中",
            MonitoredRaceStatus.Concluded => "終了",
            MonitoredRaceStatus.Cancelled => "中止",
            _ => string.Empty
        };

        return prefix;
    }

    // TicketDetails は中身の配列参照ではなく順序込みの値で等価性を判定する。券種・組番・金額・
    // 結果が確定/変更されたときにそれが検知できるようにする。
    public bool Equals(MonitoredRaceSummary? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // IsExclusionToggleEnabled is not compared, but it is derived only from Status, which is
        // compared, so equal statuses always give equal toggles.
        return RaceId == other.RaceId &&
               RaceLabel == other.RaceLabel &&
               StartTime == other.StartTime &&
               TicketCount == other.TicketCount &&
               TotalAmount == other.TotalAmount &&
               Status == other.Status &&
               StatusText == other.StatusText &&
               IsIncludedInVoting == other.IsIncludedInVoting &&
               VoteOutcome == other.VoteOutcome &&
               TotalPayoutAmount == other.TotalPayoutAmount &&
               TotalRefundAmount == other.TotalRefundAmount &&
               TicketDetails.SequenceEqual(other.TicketDetails);
    }

    /// <summary>
    /// Hashes exactly the members Equals compares, so rows that compare equal also hash equal, as
    /// value equality requires.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RaceId);
        hash.Add(RaceLabel);
        hash.Add(StartTime);
        hash.Add(TicketCount);
        hash.Add(TotalAmount);
        hash.Add(Status);
        hash.Add(StatusText);
        hash.Add(IsIncludedInVoting);
        hash.Add(VoteOutcome);
        hash.Add(TotalPayoutAmount);
        hash.Add(TotalRefundAmount);
        // Each detail adds its own value-based hash in order, so reordering the details changes
        // the hash, matching the order sensitivity of SequenceEqual.
        foreach (var detail in TicketDetails)
        {
            hash.Add(detail);
        }
        return hash.ToHashCode();
    }
}
