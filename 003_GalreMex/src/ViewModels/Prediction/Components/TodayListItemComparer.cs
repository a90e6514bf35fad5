/*
 * Orders today-list rows for column sorting. The constructor fixes the sort column name and turns
 * the direction into a factor of 1 or -1. Compare first uses the chosen column and then, on a tie,
 * falls back to course code, race number and horse number, always ascending, so equal keys still
 * get a fixed order. Null rows sort first. A missing course code and a null nullable value sort
 * last in both directions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace GalreMex.ViewModels.Prediction.Components;

public sealed class TodayListItemComparer : IComparer<TodayListItem>, IComparer
{
    /// <summary>
    /// Column name matched by ComparePrimary and CompareTiebreak; a null argument becomes empty,
    /// which matches no case.
    /// </summary>
    private readonly string _sortMemberPath;
    /// <summary>
    /// Multiplied into directional results: ascending 1, descending -1, so 3.CompareTo(5) = -1
    /// becomes 1 when descending.
    /// </summary>
    private readonly int _directionFactor;

    public TodayListItemComparer(string sortMemberPath, ListSortDirection direction)
    {
        _sortMemberPath = sortMemberPath ?? string.Empty;
        _directionFactor = direction == ListSortDirection.Descending ? -1 : 1;
    }

    /// <summary>
    /// 列ソート時の場コードを、主キー・tie‑break 両方で安定した比較にする。
    /// RaceId 10 桁の 8-9 桁目（index 8 から 2 文字）を場コードとする。形式不正なら空文字。
    /// </summary>
    public static string CourseCode(TodayListItem? item)
    {
        // Ids shorter than 10 characters, and null items, give an empty code, which
        // CompareCourseCode sends to the end.
        var raceId = item?.RaceId;
        if (raceId is null || raceId.Length < 10) return string.Empty;
        return raceId.Substring(8, 2);
    }

    public int Compare(TodayListItem? x, TodayListItem? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null items sort first whatever the direction, because this check runs before the
        // direction factor is applied.
        if (x is null) return -1;
        if (y is null) return 1;

        // ① 現行の主キー比較（既存挙動を維持）
        var primary = ComparePrimary(x, y);
        if (primary != 0) return primary;

        // ② deterministic な tie‑break
        return CompareTiebreak(x, y);
    }

    /// <summary>
    /// Arguments that are not TodayListItem become null and so sort first; two such objects both
    /// become null and compare equal.
    /// </summary>
    int IComparer.Compare(object? x, object? y) => Compare(x as TodayListItem, y as TodayListItem);

    /// <summary>
    /// An unknown column returns 0, so the tie-break chain alone orders the rows.
    /// </summary>
    private int ComparePrimary(TodayListItem x, TodayListItem y)
    {
        switch (_sortMemberPath)
        {
            case "CourseName":
                return CompareCourseDirectional(x, y);
            case "RaceNum":
                return x.RaceNum.CompareTo(y.RaceNum) * _directionFactor;
            case "Umaban":
                return x.Umaban.CompareTo(y.Umaban) * _directionFactor;
            case "HorseName":
                // Name columns use the current culture, so their order can differ between machines
                // with different culture settings.
                return string.Compare(x.HorseName, y.HorseName, StringComparison.CurrentCulture) * _directionFactor;
            case "JockeyName":
                return string.Compare(x.JockeyName, y.JockeyName, StringComparison.CurrentCulture) * _directionFactor;
            case "PredictedRankSortKey":
                return CompareNullableDirectional(x.PredictedRankSortKey, y.PredictedRankSortKey);
            case "NormalizedProbability":
                return CompareNullableDirectional(x.NormalizedProbability, y.NormalizedProbability);
            case "Odds":
                return CompareNullableDirectional(x.Odds, y.Odds);
            case "ExpectedValue":
                return CompareNullableDirectional(x.ExpectedValue, y.ExpectedValue);
            case "KakuteiJyuni":
                return x.KakuteiJyuni.CompareTo(y.KakuteiJyuni) * _directionFactor;
            default:
                return 0;
        }
    }

    /// <summary>
    /// 場コード比較。片側のみ取得済みで他方が未取得（空）のとき、未取得を常に末尾に寄せる。
    /// 基底の StringComparer.Ordinal は空文字を先頭に置くため、空判定は方向反転の前に行う。
    /// </summary>
    private static int CompareCourseCode(string cx, string cy, out bool determined)
    {
        // Example: ascending "05" vs "" gives -1, and descending also gives -1 because determined
        // is true and the caller does not flip it.
        var emptyX = cx.Length == 0;
        var emptyY = cy.Length == 0;
        if (emptyX || emptyY)
        {
            determined = true;
            if (emptyX == emptyY) return 0;
            return emptyX ? 1 : -1; // 空を末尾
        }

        determined = false;
        return string.CompareOrdinal(cx, cy);
    }

    private int CompareCourseDirectional(TodayListItem x, TodayListItem y)
    {
        var cmp = CompareCourseCode(CourseCode(x), CourseCode(y), out var determined);
        // Only a comparison between two non-empty codes is reversed by the direction.
        return determined ? cmp : cmp * _directionFactor;
    }

    /// <summary>
    /// 現列以外の上位ソートキー（場コード・レース番号・馬番）で比較する。
    /// </summary>
    private int CompareTiebreak(TodayListItem x, TodayListItem y) => _sortMemberPath switch
    {
        // 場名は場コードを主キーで比較済みのため、tie‑break では未使用
        "CourseName" => Chain(CompareRaceNum(x, y), CompareUmaban(x, y)),
        "RaceNum" => Chain(CompareCourse(x, y), CompareUmaban(x, y)),
        "Umaban" => Chain(CompareCourse(x, y), CompareRaceNum(x, y)),
        _ => Chain(CompareCourse(x, y), CompareRaceNum(x, y), CompareUmaban(x, y))
    };

    /// <summary>場コードの固定順比較（昇降で切り替えない）。</summary>
    private static int CompareCourse(TodayListItem x, TodayListItem y)
    {
        // The determined flag is ignored here, so a missing code still sorts last.
        return CompareCourseCode(CourseCode(x), CourseCode(y), out _);
    }

    private static int CompareRaceNum(TodayListItem x, TodayListItem y) => x.RaceNum.CompareTo(y.RaceNum);

    private static int CompareUmaban(TodayListItem x, TodayListItem y) => x.Umaban.CompareTo(y.Umaban);

    /// <summary>
    /// Nullable の列ソート比較。片側のみ null のとき、null を常に末尾に寄せる。
    /// </summary>
    private int CompareNullableDirectional<T>(T? left, T? right) where T : struct, IComparable<T>
    {
        var emptyLeft = !left.HasValue;
        var emptyRight = !right.HasValue;
        if (emptyLeft || emptyRight)
        {
            if (emptyLeft == emptyRight) return 0;
            // Example: descending Odds 3.5 vs null gives -1, so 3.5 comes first. For 3.5 vs 10.0,
            // the result -1 becomes 1, so 10.0 comes first.
            return emptyLeft ? 1 : -1; // null を末尾
        }

        return left!.Value.CompareTo(right!.Value) * _directionFactor;
    }

    private static int Chain(params int[] comparisons)
    {
        // Every comparison in the array is computed before the call, and the first non-zero one
        // wins.
        foreach (var c in comparisons)
        {
            if (c != 0) return c;
        }
        return 0;
    }
}
