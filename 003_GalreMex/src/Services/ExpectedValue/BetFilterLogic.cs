/*
 * Decides whether one expected-value item, whose HorseNumbers hold the horse numbers of a
 * combination, fits a box, nagashi (axis plus partners) or formation selection. Each nagashi and
 * formation method first rejects items whose number count does not fit the bet shape, then checks
 * set membership position by position. Where finish order matters, positions are fixed; where it
 * does not, swapped or permuted positions are also tried. The methods are static, hold no state,
 * and only read the item and the sets they receive.
 */
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.ExpectedValue.Models;

namespace GalreMex.Services.ExpectedValue;

/// <summary>ボックス / 流し / フォーメーション共通のマッチ判定。</summary>
public static class BetFilterLogic
{
    // --- ボックス (組番集合の包含判定) ---

    /// <summary>item の全馬番が選択集合に含まれるか。</summary>
    public static bool MatchesBox(ExpectedValueItem item, HashSet<int> selectedHorses)
        => item.HorseNumbers.All(n => selectedHorses.Contains(n));

    // --- 流し (axis + 流し先) ---

    /// <summary>ワイド・馬連の流し判定。馬番 2 頭のうちどちらかが axis で、もう一方が partners 内。</summary>
    public static bool MatchesUmarenNagashi(ExpectedValueItem item, int axisHorse, HashSet<int> partners)
    {
        var nums = item.HorseNumbers;
        // Any item that is not a two-horse combination is rejected, so three-horse items passed to
        // a pair filter never match.
        if (nums.Length != 2) return false;
        // Either position may hold the axis because the pair is unordered; e.g. axis 5, partners
        // {2,8}: both 5-8 and 8-5 match, 5-9 does not.
        if (nums[0] == axisHorse && partners.Contains(nums[1])) return true;
        if (nums[1] == axisHorse && partners.Contains(nums[0])) return true;
        return false;
    }

    /// <summary>馬単の流し判定。axis が指定された順位にあり、もう一方が partners 内。</summary>
    public static bool MatchesUmatanNagashi(
        ExpectedValueItem item, int axisHorse, HashSet<int> partners, NagashiAxis axis)
    {
        var nums = item.HorseNumbers;
        if (nums.Length != 2) return false;
        // The axis value picks which finish position must hold the axis horse; any NagashiAxis
        // value other than First or Second yields false.
        return axis switch
        {
            NagashiAxis.First  => nums[0] == axisHorse && partners.Contains(nums[1]),
            NagashiAxis.Second => nums[1] == axisHorse && partners.Contains(nums[0]),
            _ => false,
        };
    }

    /// <summary>三連複の流し判定。
    /// axis を含み、残り 2 頭が partners 内（axis は partners に含まれていなくても良い）。</summary>
    public static bool MatchesSanrenpukuNagashi(
        ExpectedValueItem item, int axisHorse, HashSet<int> partners)
    {
        var nums = item.HorseNumbers;
        if (nums.Length != 3) return false;
        // The axis must appear, and after removing it the other two numbers must all be in
        // partners; e.g. axis 5, partners {3,7,9}: 3-5-7 matches, 3-5-6 fails on 6.
        if (!nums.Contains(axisHorse)) return false;
        return nums.Where(n => n != axisHorse).All(partners.Contains);
    }

    /// <summary>三連単の流し判定。axis が指定された着順にあり、他 2 頭が partners 内。</summary>
    public static bool MatchesSanrentanNagashi(
        ExpectedValueItem item, int axisHorse, HashSet<int> partners, NagashiAxis axis)
    {
        var nums = item.HorseNumbers;
        if (nums.Length != 3) return false;
        // First puts the axis in first place and checks second and third against partners; Second
        // puts it in second place and checks first and third; other axis values match nothing.
        return axis switch
        {
            NagashiAxis.First  => nums[0] == axisHorse && partners.Contains(nums[1]) && partners.Contains(nums[2]),
            NagashiAxis.Second => nums[1] == axisHorse && partners.Contains(nums[0]) && partners.Contains(nums[2]),
            _ => false,
        };
    }

    /// <summary>三連単の2軸流し判定。1着 = firstAxis、2着 = secondAxis、3着は partners 内。</summary>
    public static bool MatchesSanrentanNagashiDouble(
        ExpectedValueItem item, int firstAxis, int secondAxis, HashSet<int> partners)
    {
        var nums = item.HorseNumbers;
        if (nums.Length != 3) return false;
        // Both axes are tied to positions, so with firstAxis 4 and secondAxis 6 an item 4-6-x can
        // match but 6-4-x never does.
        return nums[0] == firstAxis && nums[1] == secondAxis && partners.Contains(nums[2]);
    }

    // --- フォーメーション (複数集合 + 順序保持/非保持) ---

    /// <summary>フォーメーション2 判定。</summary>
    public static bool MatchesFormation2(
        ExpectedValueItem item, HashSet<int> groupA, HashSet<int> groupB, bool isOrdered)
    {
        var nums = item.HorseNumbers;
        if (nums.Length != 2) return false;
        if (isOrdered) return groupA.Contains(nums[0]) && groupB.Contains(nums[1]);
        // Unordered pairs pass if either assignment of the two numbers to groupA and groupB works.
        return (groupA.Contains(nums[0]) && groupB.Contains(nums[1]))
            || (groupB.Contains(nums[0]) && groupA.Contains(nums[1]));
    }

    /// <summary>フォーメーション3 判定。順序保持時は groupA→B→C のみ、非保持は全順列を試す。</summary>
    public static bool MatchesFormation3(
        ExpectedValueItem item,
        HashSet<int> groupA, HashSet<int> groupB, HashSet<int> groupC,
        bool isOrdered)
    {
        var nums = item.HorseNumbers;
        if (nums.Length != 3) return false;

        if (isOrdered)
            return groupA.Contains(nums[0])
                && groupB.Contains(nums[1])
                && groupC.Contains(nums[2]);

        // 非保持: 6 通りの割り当てを試す
        var groups = new[] { groupA, groupB, groupC };
        // The six index orders assign groups to positions, and Any stops at the first that fits;
        // e.g. groups A={1}, B={2}, C={3} and item 3-1-2 match on order [2,0,1].
        var perms = Permutations(new[] { 0, 1, 2 });
        return perms.Any(perm =>
            groups[perm[0]].Contains(nums[0])
            && groups[perm[1]].Contains(nums[1])
            && groups[perm[2]].Contains(nums[2]));
    }

    /// <summary>
    /// Lazily yields the six orderings of the first three elements of arr, each as a new array; arr
    /// needs at least three elements and any extra ones are ignored.
    /// </summary>
    private static IEnumerable<int[]> Permutations(int[] arr)
    {
        yield return new[] { arr[0], arr[1], arr[2] };
        yield return new[] { arr[0], arr[2], arr[1] };
        yield return new[] { arr[1], arr[0], arr[2] };
        yield return new[] { arr[1], arr[2], arr[0] };
        yield return new[] { arr[2], arr[0], arr[1] };
        yield return new[] { arr[2], arr[1], arr[0] };
    }
}
