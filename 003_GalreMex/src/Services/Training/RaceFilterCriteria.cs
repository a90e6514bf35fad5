/*
 * Narrows IQueryable<RA> race queries with Where clauses derived from a FilterConfig, so the same
 * rules serve database queries and single in-memory rows. Apply validates the custom distance
 * range and adds inclusive date bounds, with explicit overrides winning over the config, then
 * delegates to ApplyRaceAttributes. That method turns each group of flags into a precomputed code
 * set captured by the lambdas, so a query provider can translate the membership tests into IN
 * conditions. Most groups are skipped when every flag in them is set, but the race-type clause is
 * always added. MatchesRaceAttributes runs the same clauses over a one-element sequence.
 */
using System;
using System.Linq;
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// 訓練対象レースの絞り込み条件を一元化するヘルパ。
/// 開催日期間（RA.RaceDate）、属性（コース/競走種別/馬場/グレード/条件戦/
/// 距離/競走条件/斤量区分）を共通適用する。
/// </summary>
public static class RaceFilterCriteria
{
    /// <summary>
    /// 指定したフィルタ設定と開催日期間でレースを絞り込む。
    /// <paramref name="startDateOverride"/> と <paramref name="endDateOverride"/> が指定された場合は
    /// <paramref name="filter"/> の値より優先して期間フィルタを適用する。
    /// </summary>
    /// <param name="races">絞り込み対象のレースクエリ</param>
    /// <param name="filter">絞り込みフィルタ設定</param>
    /// <param name="startDateOverride">開催日下限の明示指定（yyyyMMdd、上書き不要時は null）</param>
    /// <param name="endDateOverride">開催日上限の明示指定（yyyyMMdd、上書き不要時は null）</param>
    /// <returns>絞り込み後のクエリ</returns>
    /// <exception cref="ArgumentException">カスタム距離の範囲が不正な場合</exception>
    public static IQueryable<RA> Apply(
        IQueryable<RA> races,
        FilterConfig? filter,
        int? startDateOverride = null,
        int? endDateOverride = null)
    {
        // カスタム距離の範囲が不正な場合は例外とする
        if (filter?.UseCustomDistance == true)
        {
            // Checked only when custom distance is on, and only in Apply, not in
            // ApplyRaceAttributes; e.g. min 1200 with max 1000, or min 0, throws before any clause
            // is added.
            if (filter.CustomMinDistance <= 0 || filter.CustomMaxDistance < filter.CustomMinDistance)
            {
                throw new ArgumentException(
                    "カスタム距離は正の整数で入力し、最小距離を最大距離以下にしてください。");
            }
        }

        var result = races;

        // 期間: 明示指定が優先、未指定時はfilterの値を使う
        var startDate = startDateOverride ?? filter?.StartDate;
        // Each bound is overridden independently, so an explicit start can combine with the
        // filter's end; both are compared as inclusive yyyyMMdd integers.
        var endDate = endDateOverride ?? filter?.EndDate;
        if (startDate.HasValue)
        {
            var start = startDate.Value;
            // Copying into a plain int means the expression captures a fixed value rather than the
            // nullable variable.
            result = result.Where(r => r.RaceDate >= start);
        }
        if (endDate.HasValue)
        {
            var end = endDate.Value;
            result = result.Where(r => r.RaceDate <= end);
        }

        // Attribute clauses are appended after the date clauses; with a null filter and no
        // overrides the query comes back unchanged.
        return ApplyRaceAttributes(result, filter);
    }

    /// <summary>
    /// コース・競走種別・馬場トラック・グレード・条件戦・距離・競走条件・斤量区分の属性のみで絞り込む。
    /// 期間フィルタは含まない。推論ページ等から期間を除いた属性条件だけを適用したい場合に使う。
    /// フィルタの値は事前にコード値の集合へ展開し、IN条件として発行する。
    /// </summary>
    /// <param name="races">絞り込み対象のレースクエリ</param>
    /// <param name="filter">絞り込みフィルタ設定（nullの場合、属性による絞込みは行われない）</param>
    /// <returns>属性フィルタ適用後のクエリ</returns>
    public static IQueryable<RA> ApplyRaceAttributes(
        IQueryable<RA> races,
        FilterConfig? filter)
    {
        var result = races;
        // A null filter means no attribute restriction at all, unlike a filter with every flag
        // cleared, which excludes everything through the race-type clause.
        if (filter == null)
        {
            return result;
        }

        // コースフィルタ: 指定時のみ（未指定=全コース対象）
        if (filter.IncludedCourses != null && filter.IncludedCourses.Count > 0)
        {
            // Enum values become two-digit strings to match JyoCd, e.g. an enum value of 5 becomes
            // "05".
            var courseCds = filter.IncludedCourses
                .Select(c => ((int)c).ToString("D2"))
                .ToHashSet();
            result = result.Where(r => courseCds.Contains(r.JyoCd));
        }

        // 競走種別フィルタ: 年齢区分と障害の指定をコード集合へ展開
        var syubetuCds = new System.Collections.Generic.HashSet<string>();
        if (filter.Include2yo) syubetuCds.Add("11");
        if (filter.Include3yo) syubetuCds.Add("12");
        if (filter.Include3yoAndUp) syubetuCds.Add("13");
        if (filter.Include4yoAndUp) syubetuCds.Add("14");
        if (filter.IncludeSteeplechase)
        {
            syubetuCds.Add("18");
            syubetuCds.Add("19");
        }
        // This clause is added whatever the flags: with no age or steeplechase flag set the set is
        // empty and no race passes.
        result = result.Where(r => syubetuCds.Contains(r.SyubetuCd));

        // 芝・ダート・障害フィルタ: いずれかが外れている場合のみ絞り込む
        if (!filter.IncludeTurf || !filter.IncludeDirt || !filter.IncludeSteeplechase)
        {
            // IncludeSteeplechase feeds both the race-type set above and this track set; with turf
            // off and dirt and steeplechase on, the allowed codes are "23"–"29" and "51"–"59".
            var trackCds = new System.Collections.Generic.HashSet<string>();
            if (filter.IncludeTurf)
            {
                trackCds.UnionWith(TurfTrackCds);
            }
            if (filter.IncludeDirt)
            {
                trackCds.UnionWith(DirtTrackCds);
            }
            if (filter.IncludeSteeplechase)
            {
                trackCds.UnionWith(SteeplechaseTrackCds);
            }
            result = result.Where(r => trackCds.Contains(r.TrackCd));
        }

        // グレードフィルタ: 全値含むときは省略
        if (!AllGradesIncluded(filter))
        {
            var excluded = new System.Collections.Generic.HashSet<string>();
            if (!filter.IncludeGraded) excluded.UnionWith(new[] { "A", "B", "C" });
            if (!filter.IncludeJumpGraded) excluded.UnionWith(new[] { "F", "G", "H" });
            if (!filter.IncludeNonGradedStakes) excluded.Add("D");
            if (!filter.IncludeListed) excluded.Add("L");
            if (!filter.IncludeOpenSpecial) excluded.Add("E");
            // Grade codes outside this set, null or blank included, are kept or dropped as one
            // group by IncludeOtherGrade rather than by the exclusion set.
            var known = new System.Collections.Generic.HashSet<string> { "A", "B", "C", "D", "E", "F", "G", "H", "L" };
            var otherIncluded = filter.IncludeOtherGrade;
            // With IncludeGraded off, for example, "A", "B" and "C" are dropped, "D" passes if its
            // own flag is set, and an unknown code passes only when IncludeOtherGrade is set.
            result = result.Where(r => known.Contains(r.GradeCd)
                ? !excluded.Contains(r.GradeCd)
                : otherIncluded);
        }

        // 条件戦フィルタ: 全値含むときは省略
        if (!AllRaceConditionsIncluded(filter))
        {
            var jokenSai = new System.Collections.Generic.HashSet<string>();
            if (filter.Include1WinClass) jokenSai.UnionWith(OneWinClassJokenSai);
            if (filter.Include2WinClass) jokenSai.UnionWith(TwoWinClassJokenSai);
            if (filter.Include3WinClass) jokenSai.UnionWith(ThreeWinClassJokenSai);
            if (filter.IncludeNewcomer) jokenSai.UnionWith(NewcomerJokenSai);
            // These two flags add single codes, while the flags above add whole precomputed
            // ranges.
            if (filter.IncludeMaiden) jokenSai.Add("703");
            if (filter.IncludeOpen) jokenSai.Add("999");

            // This group has no catch-all flag, so once any condition flag is off, a JokenSai
            // value outside the built set is dropped.
            result = result.Where(r => jokenSai.Contains(r.JokenSai));
        }

        // 距離フィルタ: カスタム距離が有効な場合はその範囲、それ以外は段階フィルタ
        if (filter.UseCustomDistance)
        {
            // Both bounds are inclusive and were already validated when the call came through
            // Apply.
            var min = filter.CustomMinDistance;
            var max = filter.CustomMaxDistance;
            result = result.Where(r => r.Kyori >= min && r.Kyori <= max);
        }
        else if (!AllDistancesIncluded(filter))
        {
            var sprint = filter.IncludeSprint;
            var mile = filter.IncludeMile;
            var middle = filter.IncludeMiddle;
            var classic = filter.IncludeClassic;
            var lng = filter.IncludeLong;

            // Each band includes its upper edge: 1400 is sprint, 1600 and 1800 are mile, 2000 is
            // middle, 2201 is classic and 2601 is long.
            result = result.Where(r =>
                r.Kyori <= 1400 ? sprint
                : r.Kyori <= 1800 ? mile
                : r.Kyori <= 2200 ? middle
                : r.Kyori <= 2600 ? classic
                : lng);
        }

        // 競走条件フィルタ（KigoCDの2桁目: 0=指定なし, 2=牝馬限定, 3=牡・せん馬限定, 4=牡・牝馬限定）
        if (!AllSexRestrictionsIncluded(filter))
        {
            var excluded = new System.Collections.Generic.HashSet<string>();
            if (!filter.IncludeNoRestriction) excluded.Add("0");
            if (!filter.IncludeFillyOnly) excluded.Add("2");
            if (!filter.IncludeColtGeldingOnly) excluded.Add("3");
            if (!filter.IncludeColtFillyOnly) excluded.Add("4");

            var known = new System.Collections.Generic.HashSet<string> { "0", "2", "3", "4" };
            var otherIncluded = filter.IncludeOtherSexRestriction;
            // The second character of KigoCD is the restriction code; a null or one-character
            // KigoCD, or an unlisted second character, is decided by IncludeOtherSexRestriction.
            result = result.Where(r =>
                r.KigoCD != null && r.KigoCD.Length >= 2
                    ? (known.Contains(r.KigoCD.Substring(1, 1))
                        ? !excluded.Contains(r.KigoCD.Substring(1, 1))
                        : otherIncluded)
                    : otherIncluded);
        }

        // 斤量区分フィルタ（RA.JyuryoCd）
        if (!AllWeightTypesIncluded(filter))
        {
            var excluded = new System.Collections.Generic.HashSet<string>();
            if (!filter.IncludeHandicap) excluded.Add("1");
            if (!filter.IncludeSpecialWeight) excluded.Add("2");
            if (!filter.IncludeWeightForAge) excluded.Add("3");
            if (!filter.IncludeFixedWeight) excluded.Add("4");

            var known = new System.Collections.Generic.HashSet<string> { "1", "2", "3", "4" };
            var otherIncluded = filter.IncludeOtherWeightType;
            // Same pattern as the grade clause: listed codes follow their own flags and anything
            // else, null included, follows IncludeOtherWeightType.
            result = result.Where(r => known.Contains(r.JyuryoCd)
                ? !excluded.Contains(r.JyuryoCd)
                : otherIncluded);
        }

        return result;
    }

    /// <summary>
    /// 属性フィルタ（コース・競走種別・馬場トラック・グレード・条件戦・距離・競走条件・斤量区分）にレースが適合するかを判定する。
    /// 事前読込済みトレーニングデータの絞込み判定など、個別行に対して使用する。
    /// </summary>
    /// <param name="race">判定対象のレース</param>
    /// <param name="filter">絞り込みフィルタ設定</param>
    /// <returns>属性フィルタに適合する場合はtrue</returns>
    public static bool MatchesRaceAttributes(RA race, FilterConfig filter)
    {
        // Wrapping the row in a one-element query reuses the exact clauses of ApplyRaceAttributes,
        // so this check and the query filter give the same answer; true means the row survived.
        return ApplyRaceAttributes(new[] { race }.AsQueryable(), filter).Any();
    }

    // ---- 全項目選択の判定 ----

    private static bool AllGradesIncluded(FilterConfig f) =>
        f.IncludeGraded && f.IncludeJumpGraded && f.IncludeNonGradedStakes
        && f.IncludeListed && f.IncludeOpenSpecial && f.IncludeOtherGrade;

    private static bool AllRaceConditionsIncluded(FilterConfig f) =>
        f.Include1WinClass && f.Include2WinClass && f.Include3WinClass
        && f.IncludeNewcomer && f.IncludeMaiden && f.IncludeOpen;

    private static bool AllDistancesIncluded(FilterConfig f) =>
        f.IncludeSprint && f.IncludeMile && f.IncludeMiddle
        && f.IncludeClassic && f.IncludeLong;

    private static bool AllSexRestrictionsIncluded(FilterConfig f) =>
        f.IncludeNoRestriction && f.IncludeFillyOnly
        && f.IncludeColtGeldingOnly && f.IncludeColtFillyOnly
        && f.IncludeOtherSexRestriction;

    private static bool AllWeightTypesIncluded(FilterConfig f) =>
        f.IncludeHandicap && f.IncludeSpecialWeight && f.IncludeWeightForAge
        && f.IncludeFixedWeight && f.IncludeOtherWeightType;

    // ---- コード展開ヘルパ ----

    /// <summary>
    /// 指定桁数でゼロ埋めした連続コードの集合を構築するヘルパ。
    /// </summary>
    private static System.Collections.Generic.HashSet<string> BuildRange(int from, int to, int digits = 2)
    {
        var set = new System.Collections.Generic.HashSet<string>();
        // Both ends are inclusive and zero-padded to the given width: BuildRange(1, 5, 3) yields
        // "001" to "005", and BuildRange(10, 22, 2) yields "10" to "22".
        for (int i = from; i <= to; i++)
            set.Add(i.ToString($"D{digits}"));
        return set;
    }

    // ---- 定数集合 ----

    private static readonly System.Collections.Generic.HashSet<string> TurfTrackCds =
        BuildRange(10, 22, 2);

    private static readonly System.Collections.Generic.HashSet<string> DirtTrackCds =
        BuildRange(23, 29, 2);

    private static readonly System.Collections.Generic.HashSet<string> SteeplechaseTrackCds =
        BuildRange(51, 59, 2);

    private static readonly System.Collections.Generic.HashSet<string> OneWinClassJokenSai =
        BuildRange(1, 5, 3);

    private static readonly System.Collections.Generic.HashSet<string> TwoWinClassJokenSai =
        BuildRange(6, 10, 3);

    /// <summary>
    /// This set is the padded range "011" to "016" plus the separate code "100".
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ThreeWinClassJokenSai =
        BuildRange(11, 16, 3).Concat(new[] { "100" }).ToHashSet();

    private static readonly System.Collections.Generic.HashSet<string> NewcomerJokenSai =
        new() { "701", "702" };

    /// <summary>
    /// JRAサラブレッド系の競走種別コード集合(11,12,13,14,18,19)。
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ThoroughbredSyubetuCds =
        new() { "11", "12", "13", "14", "18", "19" };
}
