/*
 * Turns derived-feature settings into Japanese text for the editing UI. Fixed lookup tables map
 * each operator, reducer, rank output, change comparison, arithmetic kind, missing-window policy,
 * zero-denominator policy and scale type to a label, and the GetLabel overloads and GetOptions
 * read from them. ToColumnDisplay turns internal column keys into visible names. SuggestName
 * combines those column names with the enum labels to build a default name for a block from its
 * operator-specific settings. It returns an empty string whenever the block lacks the keys it
 * needs.
 */
using System.Diagnostics.CodeAnalysis;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.FeatureList;

/// <summary>
/// 派生特徴の編集 UI 用の日本語ラベルと選択肢。
/// </summary>
public static class DerivedFeatureLabels
{
    /// <summary>
    /// 派生特徴の種類ごとの短い見出し。
    /// </summary>
    private static readonly IReadOnlyDictionary<DerivedFeatureOperator, string> OperatorLabels =
        new Dictionary<DerivedFeatureOperator, string>
        {
            [DerivedFeatureOperator.Window] = "過去数走の集計",
            [DerivedFeatureOperator.Ratio] = "割り算(比率)",
            [DerivedFeatureOperator.Rank] = "レース内の順位",
            [DerivedFeatureOperator.Aggregate] = "レース内の集計",
            [DerivedFeatureOperator.Change] = "変化・初物の検出",
            [DerivedFeatureOperator.Arithmetic] = "足し算・引き算",
        };

    /// <summary>
    /// Holds a one-sentence explanation for each operator, shown alongside the short heading and
    /// example. Like the other tables here, it is read through the dictionary indexer, so an
    /// operator missing from this map makes GetDescription throw KeyNotFoundException instead of
    /// returning a fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<DerivedFeatureOperator, string> OperatorDescriptions =
        new Dictionary<DerivedFeatureOperator, string>
        {
            [DerivedFeatureOperator.Window] = "同じ馬の過去N走分の値を平均などでまとめます。",
            [DerivedFeatureOperator.Ratio] = "2つの値の比率(割り算)を計算します。",
            [DerivedFeatureOperator.Rank] = "同じレース内での順位を計算します。",
            [DerivedFeatureOperator.Aggregate] = "同じレース内の他の馬も含めた集計値を計算します。",
            [DerivedFeatureOperator.Change] = "過去のレースと比べて初めての値か、値が変わったかを検出します。",
            [DerivedFeatureOperator.Arithmetic] = "今回のレースの2つの列を足し算・引き算します。",
        };

    /// <summary>
    /// 種類ごとの短い使用例。
    /// </summary>
    private static readonly IReadOnlyDictionary<DerivedFeatureOperator, string> OperatorExamples =
        new Dictionary<DerivedFeatureOperator, string>
        {
            [DerivedFeatureOperator.Window] = "例: 前3走の上がり3Fの平均",
            [DerivedFeatureOperator.Ratio] = "例: 斤量 ÷ 馬体重",
            [DerivedFeatureOperator.Rank] = "例: オッズの順位",
            [DerivedFeatureOperator.Aggregate] = "例: レース内の平均馬体重",
            [DerivedFeatureOperator.Change] = "例: 初めてのブリンカー着用か",
            [DerivedFeatureOperator.Arithmetic] = "例: 斤量 − 馬体重",
        };

    /// <summary>
    /// 窓集計の統計量の日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<ReducerKind, string> ReducerLabels =
        new Dictionary<ReducerKind, string>
        {
            [ReducerKind.Mean] = "平均",
            [ReducerKind.Min] = "最小",
            [ReducerKind.Max] = "最大",
            [ReducerKind.Last] = "直近値",
            [ReducerKind.Sum] = "合計",
            [ReducerKind.Slope] = "傾き(トレンド)",
        };

    /// <summary>
    /// 順位の出力形態の日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<RankOutputKind, string> RankOutputKindLabels =
        new Dictionary<RankOutputKind, string>
        {
            [RankOutputKind.RawRank] = "順位(1位,2位…)",
            [RankOutputKind.Normalized] = "0〜1に正規化",
            [RankOutputKind.TopFlag] = "最上位フラグ(1/0)",
            [RankOutputKind.BottomFlag] = "最下位フラグ(1/0)",
        };

    /// <summary>
    /// 変化検出の比較方式の日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<ChangeComparisonKind, string> ChangeComparisonLabels =
        new Dictionary<ChangeComparisonKind, string>
        {
            [ChangeComparisonKind.FirstValue] = "初物(過去N走に無い値か)",
            [ChangeComparisonKind.DiffersFromPrevious] = "前走と違うか(1/0)",
            [ChangeComparisonKind.NumericDiff] = "前走との差(数値)",
        };

    /// <summary>
    /// 算術演算の種別の日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<ArithmeticKind, string> ArithmeticLabels =
        new Dictionary<ArithmeticKind, string>
        {
            [ArithmeticKind.Subtract] = "引き算(左−右)",
            [ArithmeticKind.Add] = "足し算(左+右)",
        };

    /// <summary>
    /// 窓不足時の扱いの日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<WindowMissingPolicy, string> WindowMissingPolicyLabels =
        new Dictionary<WindowMissingPolicy, string>
        {
            [WindowMissingPolicy.Skip] = "スキップ(残りで集計)",
            [WindowMissingPolicy.Zero] = "0として扱う",
        };

    /// <summary>
    /// 割り算ブロックの分母が 0 のときの扱いの日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<ZeroDenominatorPolicy, string> ZeroDenominatorPolicyLabels =
        new Dictionary<ZeroDenominatorPolicy, string>
        {
            [ZeroDenominatorPolicy.Null] = "欠損として扱う",
            [ZeroDenominatorPolicy.Zero] = "0として扱う",
            [ZeroDenominatorPolicy.Skip] = "その行をスキップ",
        };

    /// <summary>
    /// 特徴量の尺度の日本語呼称。
    /// </summary>
    private static readonly IReadOnlyDictionary<ScaleType, string> ScaleTypeLabels =
        new Dictionary<ScaleType, string>
        {
            [ScaleType.Nominal] = "名義(分類)",
            [ScaleType.Ordinal] = "順序",
            [ScaleType.Interval] = "間隔",
            [ScaleType.Ratio] = "比率",
        };

    /// <summary>
    /// 派生特徴の種類ドロップダウンの選択肢。列挙体の定義順です。
    /// </summary>
    public static IReadOnlyList<DerivedFeatureOperator> OperatorChoices { get; } =
        Enum.GetValues<DerivedFeatureOperator>().ToList();

    /// <summary>
    /// 派生特徴の種類の短い見出し。
    /// </summary>
    public static string GetLabel(DerivedFeatureOperator value) => OperatorLabels[value];

    /// <summary>
    /// 派生特徴の種類の解説文。
    /// </summary>
    public static string GetDescription(DerivedFeatureOperator value) => OperatorDescriptions[value];

    /// <summary>
    /// 派生特徴の種類の例文。
    /// </summary>
    public static string GetExample(DerivedFeatureOperator value) => OperatorExamples[value];

    /// <summary>
    /// 窓集計の統計量の日本語呼称。
    /// </summary>
    public static string GetLabel(ReducerKind value) => ReducerLabels[value];

    /// <summary>
    /// 順位の出力形態の日本語呼称。
    /// </summary>
    public static string GetLabel(RankOutputKind value) => RankOutputKindLabels[value];

    /// <summary>
    /// 変化検出の比較方式の日本語呼称。
    /// </summary>
    public static string GetLabel(ChangeComparisonKind value) => ChangeComparisonLabels[value];

    /// <summary>
    /// 算術演算の種別の日本語呼称。
    /// </summary>
    public static string GetLabel(ArithmeticKind value) => ArithmeticLabels[value];

    /// <summary>
    /// 窓不足時の扱いの日本語呼称。
    /// </summary>
    public static string GetLabel(WindowMissingPolicy value) => WindowMissingPolicyLabels[value];

    /// <summary>
    /// 割り算ブロックの分母が 0 のときの扱いの日本語呼称。
    /// </summary>
    public static string GetLabel(ZeroDenominatorPolicy value) => ZeroDenominatorPolicyLabels[value];

    /// <summary>
    /// 特徴量の尺度の日本語呼称。
    /// </summary>
    public static string GetLabel(ScaleType value) => ScaleTypeLabels[value];

    /// <summary>
    /// 列挙体の全値を、ラベル関数で引いた日本語呼称と組にして返します。
    /// </summary>
    public static IReadOnlyList<LabeledValue<T>> GetOptions<T>(Func<T, string> labelSelector)
        where T : struct, Enum
        => Enum.GetValues<T>().Select(v => new LabeledValue<T>(v, labelSelector(v))).ToList();

    /// <summary>
    /// 内部列キーをユーザー可視名へ変換します。
    /// 辞書に無いキーはキー文字列をそのまま返します。
    /// </summary>
    public static string ToColumnDisplay(string key) => ToColumnDisplay(key, null);

    /// <summary>
    /// 内部列キーをユーザー可視名へ変換します。
    /// 表示名辞書に無いキーは importedNames (列キー → 元 CSV の列名) へ降りる。
    /// </summary>
    public static string ToColumnDisplay(string key, IReadOnlyDictionary<string, string>? importedNames)
    {
        // A null or empty key short-circuits to an empty string before any dictionary lookup, so
        // no lookup ever receives null.
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }
        // The fixed display-name table is checked first, so a built-in name always wins over any
        // imported CSV name for the same key.
        if (ColumnKeys.ToDisplayName.TryGetValue(key, out var displayName))
        {
            return displayName;
        }
        // Past-race column keys come second; their definition objects carry the display name.
        if (PastRaceColumnKeys.Definitions.TryGetValue(key, out var pastRaceDef))
        {
            return pastRaceDef.DisplayName;
        }
        // Imported names are consulted only when the caller passed a map, which is why the
        // one-argument overload passes null and skips this step.
        if (importedNames is not null && importedNames.TryGetValue(key, out var imported))
        {
            return imported;
        }
        // An unknown key is returned unchanged, so the UI still shows something readable instead
        // of failing.
        return key;
    }

    /// <summary>
    /// ブロックの内容から規定名を組み立てます (複製直後の名前の既定値)。
    /// 組み立てに足る内容が無い場合は空文字列を返します。
    /// </summary>
    public static string SuggestName(DerivedFeatureSpec blockSpec) => SuggestName(blockSpec, null);

    /// <summary>
    /// ブロックの内容から規定名を組み立てます。列キーは importedNames も使ってユーザー可視名へ変換します。
    /// </summary>
    public static string SuggestName(DerivedFeatureSpec blockSpec, IReadOnlyDictionary<string, string>? importedNames)
    {
        // A null spec yields an empty string, the same result used for every incomplete block
        // below.
        if (blockSpec is null)
        {
            return string.Empty;
        }

        // Each case reads only the settings object matching the operator, so the other settings
        // objects on the spec are ignored.
        switch (blockSpec.Operator)
        {
            case DerivedFeatureOperator.Window:
            {
                var window = blockSpec.Window;
                // Without a source column there is nothing to name, so the block gets no
                // suggestion.
                if (window is null || string.IsNullOrEmpty(window.SourceColumnKey))
                {
                    return string.Empty;
                }
                // The result is column name, window size and reducer label joined without spaces.
                // For example, a source column displayed as 上がり3F with WindowSize 3 and Reducer
                // Mean gives 上がり3Fの直近3走平均.
                return $"{ToColumnDisplay(window.SourceColumnKey, importedNames)}の直近{window.WindowSize}走"
                     + GetLabel(window.Reducer);
            }
            case DerivedFeatureOperator.Ratio:
            {
                var ratio = blockSpec.Ratio;
                // The numerator is required in every ratio form, so it is checked before the
                // denominator.
                if (ratio is null || string.IsNullOrEmpty(ratio.NumeratorColumnKey))
                {
                    return string.Empty;
                }
                var numerator = ToColumnDisplay(ratio.NumeratorColumnKey, importedNames);
                // A denominator column takes precedence, and the race aggregate is used only when
                // no denominator column key is set.
                if (!string.IsNullOrEmpty(ratio.DenominatorColumnKey))
                {
                    return numerator + "÷" + ToColumnDisplay(ratio.DenominatorColumnKey, importedNames);
                }
                // The aggregate is a nullable value, and the pattern both tests for presence and
                // unwraps it for the label lookup.
                if (ratio.DenominatorRaceAggregate is { } aggregate)
                {
                    // This produces a form like numerator÷レース followed by the aggregate label,
                    // naming a division by a race-level statistic.
                    return numerator + "÷レース" + GetLabel(aggregate);
                }
                // A ratio with a numerator but neither kind of denominator is incomplete, so no
                // name is suggested.
                return string.Empty;
            }
            case DerivedFeatureOperator.Rank:
            {
                var rank = blockSpec.Rank;
                // Only the source column is required, because the output kind always has a label
                // to append.
                if (rank is null || string.IsNullOrEmpty(rank.SourceColumnKey))
                {
                    return string.Empty;
                }
                // The output kind label, for example 0〜1に正規化, is appended after のレース内 to say how
                // the rank is expressed.
                return ToColumnDisplay(rank.SourceColumnKey, importedNames) + "のレース内" + GetLabel(rank.OutputKind);
            }
            case DerivedFeatureOperator.Aggregate:
            {
                var aggregate = blockSpec.Aggregate;
                if (aggregate is null || string.IsNullOrEmpty(aggregate.SourceColumnKey))
                {
                    return string.Empty;
                }
                // The reducer label goes between レース and parentheses that hold the column name, so
                // a Mean over a column named X gives レース平均(X).
                return $"レース{GetLabel(aggregate.Reducer)}({ToColumnDisplay(aggregate.SourceColumnKey, importedNames)})";
            }
            case DerivedFeatureOperator.Change:
            {
                var change = blockSpec.Change;
                // The change block is named after its current-value column. Without that column
                // there is nothing to describe.
                if (change is null || string.IsNullOrEmpty(change.CurrentColumnKey))
                {
                    return string.Empty;
                }
                var target = ToColumnDisplay(change.CurrentColumnKey, importedNames);
                // Each comparison kind uses its own wording instead of the label table. A
                // comparison value not listed here falls to the discard arm and gives an empty
                // name.
                return change.Comparison switch
                {
                    ChangeComparisonKind.FirstValue => "初" + target,
                    ChangeComparisonKind.DiffersFromPrevious => target + "の前走からの変化",
                    ChangeComparisonKind.NumericDiff => target + "の前走差",
                    _ => string.Empty,
                };
            }
            case DerivedFeatureOperator.Arithmetic:
            {
                var arithmetic = blockSpec.Arithmetic;
                // Both operands must be present, because a name with one side missing would read
                // as a dangling operator.
                if (arithmetic is null
                    || string.IsNullOrEmpty(arithmetic.LeftColumnKey)
                    || string.IsNullOrEmpty(arithmetic.RightColumnKey))
                {
                    return string.Empty;
                }
                // Only Add maps to the full-width plus sign. Subtract and any other value get the
                // minus sign, which matches the Subtract label in the table above.
                var op = arithmetic.Operation == ArithmeticKind.Add ? "＋" : "−";
                // Left and right keep their order because subtraction is not commutative. A
                // Subtract block on columns A and B reads A−B.
                return ToColumnDisplay(arithmetic.LeftColumnKey, importedNames)
                       + op
                       + ToColumnDisplay(arithmetic.RightColumnKey, importedNames);
            }
            default:
                // An operator with no case here gets no suggested name instead of an error.
                return string.Empty;
        }
    }

}
