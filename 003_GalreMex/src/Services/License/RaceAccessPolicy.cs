/*
 * Picks which race numbers of one meeting day and one course the free plan may predict. Each
 * candidate is built from an RA record, and its field size falls back from starters to entries
 * while starters is zero.
 */
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;

namespace GalreMex.Services.License;

/// <summary>
/// 無料プランのレース選定に使う、1 レース分の情報。
/// </summary>
public sealed record RaceAccessCandidate(int RaceNum, bool IsFlat, int FieldSize)
{
    /// <summary>RA から候補を作る（頭数は出走頭数、未確定なら登録頭数）。</summary>
    public static RaceAccessCandidate FromRace(RA race) => new(
        race.RaceNum,
        Track.ParseFromJvData(race.TrackCd).Category == TrackCategoryCode.Flat,
        race.SyussoTosu > 0 ? race.SyussoTosu : race.TorokuTosu);
}

/// <summary>
/// プランごとのレース利用範囲の規則。
/// </summary>
public static partial class RaceAccessPolicy
{
    /// <summary>
    /// 無料プランで予想できるレース番号（1 開催日・1 競馬場分の候補から選ぶ）。
    /// 1R と、1R 以外の平地レースのうち頭数が最も多いもの（同数なら番号の小さいもの）1 つ。
    /// </summary>
    public static IReadOnlyList<int> SelectFreeAllowedRaceNumbers(IReadOnlyList<RaceAccessCandidate> candidates)
    {
        var allowed = new List<int>();
        // Race 1 is added whatever its track type, but only if it is among the candidates. Empty
        // input gives an empty list.
        if (candidates.Any(c => c.RaceNum == 1)) allowed.Add(1);

        // Example: races 5 (flat, 16 runners), 7 (flat, 16) and 9 (not flat, 18). Race 9 drops
        // out, and the tie at 16 goes to 5, so with race 1 present the result is [1, 5].
        var flat = candidates
            .Where(c => c.IsFlat && c.RaceNum != 1)
            .OrderByDescending(c => c.FieldSize)
            .ThenBy(c => c.RaceNum)
            .FirstOrDefault();
        if (flat is not null) allowed.Add(flat.RaceNum);

        return allowed;
    }
}
