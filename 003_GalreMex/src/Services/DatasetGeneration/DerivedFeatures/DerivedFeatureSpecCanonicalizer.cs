/*
 * Turns a FeatureSpecSet into one deterministic text form and hashes it with SHA-256. Canonicalize
 * sorts specs by Id and renders each as pipe-separated fields: Id, operator, output scale, then
 * one block per config type. Each block is either "<null>" or comma-separated key=value pairs. Esc
 * escapes every free-text key so that a separator inside a value cannot be mistaken for structure.
 * ComputeFingerprint hashes the UTF-8 bytes of that text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 派生特徴量スペック定義の正規化直列化と決定的フィンガープリントを構成する
/// static class。<see cref="ComputeFingerprint"/> は生成時に凍結された定義の特定に使う。
///
/// 正規化直列化は単一の決定的経路。同一入力は常に同一文字列を返す。
///
/// 設計判断:
/// - Hash の同一性は「同じ出力を生む」ではなく「同じ定義から生成された」。
///   定義内容 (OutputScale 含む) が変われば別 Hash。
/// - OutputScale=Ratio/Ordinal の切り替えは出力意味を変えるため Hash に含める (本クラスは列挙名で出力)。
/// - 空文字列と null の区別、数値の culture 非依存 (Invariant) 出力で衝突や文化依存を防ぐ。
/// </summary>
public static class DerivedFeatureSpecCanonicalizer
{
    private const string FieldSeparator = "|";
    private const string SpecSeparator = "\n";
    private const string Null = "<null>";

    /// <summary>
    /// FeatureSpecSet を Id で昇順に並べ、各スペックの OutputScale・オペレータ・全構成フィールドを
    /// 埋め込んだ正規化直列化文字列を返す。Name は将来リネームの影響を排除するため決定性計算から除く。
    /// </summary>
    public static string Canonicalize(FeatureSpecSet set)
    {
        if (set == null) throw new ArgumentNullException(nameof(set));

        // A null Specs list yields an empty string rather than an error. Ordinal ordering keeps
        // the result independent of culture. OrderBy is stable, so specs with duplicate Ids stay
        // in input order, and swapping them changes the text.
        var ordered = (set.Specs ?? Enumerable.Empty<DerivedFeatureSpec>())
            .OrderBy(s => s.Id, StringComparer.Ordinal)
            .Select(CanonicalizeSpec);

        // Esc rewrites any newline inside a value, so "\n" appears only between specs.
        return string.Join(SpecSeparator, ordered);
    }

    /// <summary>
    /// 区切り文字を含む string 値を安全に直列化するためのヘルパ。
    /// null は <see cref="Null"/>、その他は区切り文字 ('|' ',' '\n') を含めたエスケープ済み文字列を返す。
    /// </summary>
    private static string Esc(string? s)
    {
        // Backslashes are doubled first so the escape sequences added by the later Replace calls
        // are not escaped again. For example, "a|b" becomes "a\pb", while a literal "a\pb" becomes
        // "a\\pb", so the two stay distinct.
        if (s == null) return Null;
        // エスケープ先頭は \\ (文字列リテラル上はバックスラッシュ1本) で、Replace が二重エスケープしないように一度だけ行う。
        return s.Replace("\\", "\\\\")
                .Replace(FieldSeparator, "\\p")
                .Replace(",", "\\c")
                .Replace(SpecSeparator, "\\n");
    }

    /// <summary>
    /// 直列化文字列の SHA-256 を lowercase 16 進 64 文字で返す。Hash 比較の決定性を担保する。
    /// </summary>
    public static string ComputeFingerprint(FeatureSpecSet set)
    {
        var canonical = Canonicalize(set);
        // The bytes are taken as UTF-8 explicitly, so the hash does not depend on any platform
        // default encoding.
        var bytes = Encoding.UTF8.GetBytes(canonical);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// 1 スペックを「スペックメタデータ + 全フィールド」で直列化する。
    /// Id と OutputScale の自然名を埋め込む。
    /// </summary>
    private static string CanonicalizeSpec(DerivedFeatureSpec spec)
    {
        // Field order is fixed here and enums are written by member name, so renaming an enum
        // member or reordering these fields changes every fingerprint.
        var sb = string.Concat(
            Esc(spec.Id), FieldSeparator,
            spec.Operator.ToString(), FieldSeparator,
            spec.OutputScale.ToString(), FieldSeparator,
            CanonicalizeWindow(spec.Window), FieldSeparator,
            CanonicalizeRatio(spec.Ratio), FieldSeparator,
            CanonicalizeRank(spec.Rank), FieldSeparator,
            CanonicalizeAggregate(spec.Aggregate), FieldSeparator,
            CanonicalizeChange(spec.Change), FieldSeparator,
            CanonicalizeArithmetic(spec.Arithmetic));
        return sb;
    }

    private static string CanonicalizeWindow(WindowBlockConfig? window)
    {
        if (window == null) return Null;
        return string.Join(",", [
            "src=" + Esc(window.SourceColumnKey),
            "size=" + window.WindowSize.ToString(CultureInfo.InvariantCulture),
            $"reducer={window.Reducer}",
            $"missing={window.MissingPolicy}"
        ]);
    }

    private static string CanonicalizeRatio(RatioBlockConfig? ratio)
    {
        if (ratio == null) return Null;
        return string.Join(",", [
            "num=" + Esc(ratio.NumeratorColumnKey),
            "denomCol=" + (ratio.DenominatorColumnKey != null ? Esc(ratio.DenominatorColumnKey) : Null),
            "denomAgg=" + (ratio.DenominatorRaceAggregate.HasValue ? ratio.DenominatorRaceAggregate.Value.ToString() : Null),
            $"zeroPolicy={ratio.ZeroDenominatorPolicy}"
        ]);
    }

    private static string CanonicalizeRank(RankBlockConfig? rank)
    {
        if (rank == null) return Null;
        return string.Join(",", [
            "src=" + Esc(rank.SourceColumnKey),
            "asc=" + rank.Ascending.ToString(CultureInfo.InvariantCulture),
            $"outputKind={rank.OutputKind}"
        ]);
    }

    private static string CanonicalizeAggregate(AggregateBlockConfig? aggregate)
    {
        if (aggregate == null) return Null;
        return string.Join(",", [
            "src=" + Esc(aggregate.SourceColumnKey),
            $"scope={aggregate.Scope}",
            $"reducer={aggregate.Reducer}"
        ]);
    }

    private static string CanonicalizeChange(ChangeBlockConfig? change)
    {
        if (change == null) return Null;
        // 騎手比較は固定 PW 窓のため WindowSize 値を Hash から除外する
        var windowPart = JockeyComparisonKeys.AppliesTo(change)
            ? "-"
            : change.WindowSize.ToString(CultureInfo.InvariantCulture);
        return string.Join(",", [
            "current=" + Esc(change.CurrentColumnKey),
            "pastBase=" + Esc(change.PastBaseKey),
            $"comparison={change.Comparison}",
            "size=" + windowPart
        ]);
    }

    private static string CanonicalizeArithmetic(ArithmeticBlockConfig? arithmetic)
    {
        if (arithmetic == null) return Null;
        return string.Join(",", [
            "left=" + Esc(arithmetic.LeftColumnKey),
            "right=" + Esc(arithmetic.RightColumnKey),
            $"op={arithmetic.Operation}"
        ]);
    }
}
