using System;
using System.Collections.Generic;

namespace GalreMex.Services.Voting;

/// <summary>
/// 導出済み買い目候補(馬単位) の除外をアプリケーション生存期間だけ保持する。
/// </summary>
/// <remarks>
/// <para>
/// レース詳細は外部ウィンドウへ一時退避され OwnerWindow へ復帰するため、
/// タブ/プールは閉じず常時生存する operational state。ここへ保持すれば退避→復帰で失われない
/// (<see cref="RaceExclusionMemory"/> と同方針: 再起動後は空から始める)。
/// </para>
/// <para>
/// 粒度は <b>馬番</b> (候補行 CheckBox と矛盾なく 1 対 1 で紐付く)。組番 (CombinationNumber)
/// は出走頭数に応じて最大 3 桁になるため文字列の部分一致では正しく判定できないので、
/// 集合として明示的に保持する。
/// </para>
/// </remarks>
public sealed class HorseExclusionMemory
{
    /// <summary>
    /// <paramref name="raceId"/> に対する除外済み馬番の集合を返す（未保持なら空集合）。
    /// </summary>
    public IReadOnlySet<int> GetExcludedHorseNumbers(string raceId)
    {
        // A null or empty race id is treated as "nothing excluded" instead of being used as a
        // dictionary key.
        if (!string.IsNullOrEmpty(raceId)
            && _excludedHorseNumbersByRaceId.TryGetValue(raceId, out var numbers))
        {
            // This returns the stored set itself, so it reflects later changes until the race
            // entry is removed.
            return numbers;
        }

        // Races with no entry share one immutable-by-type empty set, so no allocation happens per
        // call.
        return EmptyHorseNumberSet;
    }

    /// <summary>
    /// <paramref name="raceId"/> の <paramref name="horseNum"/> を除外/除外解除する。
    /// 除外集合が空になったレースはエントリごと除去する（レース切替運用で辞書が単調増加しない）。
    /// </summary>
    public void SetHorseExcluded(string raceId, int horseNum, bool excluded)
    {
        // A null or empty race id is ignored, which matches the read path that returns the empty
        // set for such ids.
        if (string.IsNullOrEmpty(raceId)) return;

        if (excluded)
        {
            // A race's set is created lazily on its first exclusion, so only races with at least
            // one exclusion occupy memory.
            if (!_excludedHorseNumbersByRaceId.TryGetValue(raceId, out var numbers))
            {
                numbers = [];
                _excludedHorseNumbersByRaceId[raceId] = numbers;
            }
            // Adding a horse number twice has no effect because the set already holds it.
            numbers.Add(horseNum);
            return;
        }

        // Clearing a horse in a race that has no entry does nothing.
        if (_excludedHorseNumbersByRaceId.TryGetValue(raceId, out var existing))
        {
            existing.Remove(horseNum);
            // Dropping an emptied set keeps an invariant: every stored set is non-empty.
            if (existing.Count == 0)
            {
                _excludedHorseNumbersByRaceId.Remove(raceId);
            }
        }
    }

    /// <summary>
    /// Ordinal comparison makes race ids match exactly, with no culture or case folding.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _excludedHorseNumbersByRaceId =
        new(StringComparer.Ordinal);

    // 未保持レースの空集合。状態を持たないので全レースで共有する。
    private static readonly IReadOnlySet<int> EmptyHorseNumberSet = new HashSet<int>();
}
