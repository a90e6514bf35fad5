using System.Collections.Generic;

using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// FeatureSpecSet を全スペック横断で走査し、Computer が参照する入力 column の和集合を
/// 返す static class。Preview / Build の両方から同じ collection を使用する単一真理源。
/// </summary>
public static class DerivedFeatureSourceColumns
{
    /// <summary>
    /// FeatureSpecSet から入力として必要な column の名前 set を構築する。各 DerivedFeatureOperator の
    /// per-spec config から、Computer が直接参照する column を抽出する:
    /// - Window: 各スロット P1..PN の <c>SourceColumnKey</c> (<c>P{N}.{Leaf}</c> 形式)。
    ///   さらに <c>P{N}.exists</c> (存在判定に使う明示 exists 列) を含める。
    /// - Ratio: bare <c>NumeratorColumnKey</c>、Denominator が bare キーなら <c>DenominatorColumnKey</c>。
    ///   Aggregate 分母 (<see cref="RatioBlockConfig.DenominatorRaceAggregate"/>) は race-scoped aggregation
    ///   を内部で行うため source column の事前材料化を必要とせず、本 collection には含めない。
    /// - Rank: <c>SourceColumnKey</c> (bare 列)。
    /// - Aggregate: <c>SourceColumnKey</c> (bare 列)。
    /// - Change: 現走値 (Current) + 前 N 走値 (P1.{Base}, P2.{Base}, ..., PN.{Base}) + 前 N 走
    ///   exists (P{k}.exists 列) + 騎手比較キー (騎手比較が適用される場合)。
    /// - Arithmetic: <c>LeftColumnKey</c> と <c>RightColumnKey</c> (双方 bare 列)。
    /// </summary>
    public static IReadOnlySet<string> Collect(FeatureSpecSet specs)
    {
        // A set, so a column referenced by several specs or by several slots of one spec appears
        // once; null specs or a null list yield an empty set.
        var result = new HashSet<string>();
        if (specs?.Specs == null) return result;

        foreach (var spec in specs.Specs)
        {
            // A spec whose config for its operator is null contributes nothing, and operators not
            // listed here are skipped silently.
            switch (spec.Operator)
            {
                case DerivedFeatureOperator.Window:
                    if (spec.Window != null) CollectWindow(spec.Window, result);
                    break;
                case DerivedFeatureOperator.Ratio:
                    if (spec.Ratio != null) CollectRatio(spec.Ratio, result);
                    break;
                case DerivedFeatureOperator.Rank:
                    if (spec.Rank != null) result.Add(spec.Rank.SourceColumnKey);
                    break;
                case DerivedFeatureOperator.Aggregate:
                    if (spec.Aggregate != null) result.Add(spec.Aggregate.SourceColumnKey);
                    break;
                case DerivedFeatureOperator.Change:
                    if (spec.Change != null) CollectChange(spec.Change, result);
                    break;
                case DerivedFeatureOperator.Arithmetic:
                    if (spec.Arithmetic != null)
                    {
                        result.Add(spec.Arithmetic.LeftColumnKey);
                        result.Add(spec.Arithmetic.RightColumnKey);
                    }
                    break;
            }
        }

        return result;
    }

    private static void CollectChange(ChangeBlockConfig change, HashSet<string> result)
    {
        result.Add(change.CurrentColumnKey);
        // The comparison key is added once for the current row and once per past slot inside the
        // loop below.
        if (JockeyComparisonKeys.AppliesTo(change))
        {
            result.Add("__jockeyNameForComparison");
        }
        // The effective size is used rather than WindowSize, so the columns match the window the
        // change computation actually reads.
        var window = change.GetEffectiveWindowSize();
        for (int i = 1; i <= window; i++)
        {
            result.Add(PastRaceColumnKeys.GetPastNKey(change.PastBaseKey, i));
            if (JockeyComparisonKeys.AppliesTo(change))
            {
                // 騎手比較キー型でも、走データドリブンの exists mask を継承する
                // (存在しない過去走で「違う」を立てない)。
                result.Add(PastRaceColumnKeys.GetPastNKey("__jockeyNameForComparison", i));
            }
            // Added for every slot so a missing past race can be told apart from a present one
            // with an empty value.
            result.Add(PastRaceColumnKeys.GetPastNKey("exists", i));
        }
    }

    private static void CollectWindow(WindowBlockConfig window, HashSet<string> result)
    {
        // 明示スロット P1..PN。
        for (int k = 1; k <= window.WindowSize; k++)
        {
            // With WindowSize 3 and source "Time" this adds P1..P3 of Time plus P1..P3 of exists.
            result.Add(PastRaceColumnKeys.GetPastNKey(window.SourceColumnKey, k));
            // 走データドリブンの存在マスク列も中間材料として参照する
            result.Add(PastRaceColumnKeys.GetPastNKey("exists", k));
        }
    }

    private static void CollectRatio(RatioBlockConfig ratio, HashSet<string> result)
    {
        // 分子は bare key (Computer が直接 row.Data を引く)
        result.Add(ratio.NumeratorColumnKey);

        // 分母が bare key なら列参照を追加
        // (Aggregate 分母なら race-scoped aggregation が内部で実施される前提のため source column 事前材料化は不要)
        if (ratio.DenominatorColumnKey != null)
        {
            result.Add(ratio.DenominatorColumnKey);
        }
    }
}
