using JvLinkWrapper.Models;

namespace GalreMex.Services.Win5.Models;

/// <summary>1 開催日の WIN5 情報 (WF レコードと対象 5 レース)。</summary>
public class Win5Info
{
    /// <summary>開催日 (yyyyMMdd)。</summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>キャリーオーバー (初期, 円)。</summary>
    public long CarryoverAmountInitial { get; set; }

    /// <summary>対象レース (RaceIndex 順)。</summary>
    public List<Win5RaceInfo> Races { get; set; } = new();

    /// <summary>元の WF レコード。</summary>
    public WF? OriginalData { get; set; }

    /// <summary>各レース終了後の有効票数 (0 始まり。未提供なら空)。</summary>
    public IReadOnlyList<long> ValidVotesList { get; set; } = Array.Empty<long>();

    /// <summary>有効票数が確定しているか (<see cref="ValidVotesList"/> と同じ並び)。</summary>
    public IReadOnlyList<bool> ValidVotesConfirmedList { get; set; } = Array.Empty<bool>();

    /// <summary>発売票数。</summary>
    public long TotalVotes => OriginalData?.HatsubaiHyo ?? 0;

    /// <summary>中止された WIN5 か (WF のデータ区分 9)。</summary>
    public bool IsCancelled => OriginalData?.DataKubun == "9";

    /// <summary>払戻 (的中組番) が確定しているか。</summary>
    public bool IsConfirmed => !string.IsNullOrEmpty(OriginalData?.PayoutKumiban);

    /// <summary>馬体重がまだ発表されていない対象レースが 1 つでもあるか。</summary>
    public bool HasHorseWeightUnannouncedRace => Races.Any(r => !r.IsHorseWeightAnnounced);

    /// <summary>表示用の開催日 (yyyy/MM/dd)。</summary>
    public string DateDisplay => Date.Length == 8 ? $"{Date[..4]}/{Date[4..6]}/{Date[6..]}" : Date;

    /// <summary>表示用のキャリーオーバー。</summary>
    public string CarryoverDisplay => CarryoverAmountInitial > 0 ? $"{CarryoverAmountInitial:N0}円" : "なし";
}
