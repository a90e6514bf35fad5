using System.Globalization;

namespace GalreMex.Services.DatasetGeneration;

// ColumnKeys / PastRaceColumnKeys で定義されているキーは大文字小文字を区別して予約される (Ordinal 比較)。
// これにより、それらのキー名をユーザーが「callable」として宣言して
// callable 評価が上書きする事故を未然に防ぐ。
internal static class FeatureIdReservation
{
    /// <summary>
    /// 比較キー <c>past{N}___jockeyNameForComparison</c> の N 上限 (1..5 のみ許可)。
    /// </summary>
    private const int MaxSupportedPastRaceNumber = 5;

    /// <summary>
    /// Built once when the type is first used. The set uses the default string comparer, so
    /// matching is ordinal and case-sensitive, as the header requires.
    /// </summary>
    private static readonly IReadOnlySet<string> CatalogIds = BuildCatalogIds();

    /// <summary>
    /// 「予約済み ID」(再利用禁止) かを判定する。完全一致のほか、騎手名比較キー
    /// <c>past{N}___jockeyNameForComparison</c> 1..<see cref="MaxSupportedPastRaceNumber"/> も予約する。
    /// 0 始まり ("past07___...") や空文字列・null・未サポートの N (6 以上) は予約しない (callable が処理する通常キーのまま)。
    /// </summary>
    public static bool IsReserved(string id)
        => !string.IsNullOrEmpty(id) && (CatalogIds.Contains(id) || IsJockeyComparisonKey(id));

    /// <summary>
    /// <c>past{N}___jockeyNameForComparison</c> 形式かを判定する。
    /// 先頭のゼロを持つ N は表記の一致確認で除外し、
    /// <see cref="MaxSupportedPastRaceNumber"/> を超える N は 1..N の範囲検証で除外する。
    /// </summary>
    private static bool IsJockeyComparisonKey(string id)
    {
        // The bare key without a "past" prefix is also reserved by exact match, alongside the
        // numbered forms checked below.
        if (id == "__jockeyNameForComparison")
        {
            return true;
        }

        // This suffix has 26 characters, three underscores plus "jockeyNameForComparison".
        var suffix = "___jockeyNameForComparison";

        if (!id.StartsWith("past", StringComparison.Ordinal) || !id.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        // Example: "past3___jockeyNameForComparison" has 31 characters, so 31 - 4 - 26 = 1 and the
        // middle is "3".
        var middleLength = id.Length - "past".Length - suffix.Length;
        // "past___jockeyNameForComparison" leaves no middle and is not reserved.
        if (middleLength <= 0)
        {
            return false;
        }

        var numberText = id.Substring("past".Length, middleLength);

        // NumberStyles.None rejects signs, whitespace and separators. The round-trip comparison
        // rejects leading zeros, so "03" parses as 3 but is not reserved.
        return int.TryParse(
                   numberText,
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out int n)
               && n is >= 1 and <= MaxSupportedPastRaceNumber
               && numberText == n.ToString(CultureInfo.InvariantCulture);
    }

    private static IReadOnlySet<string> BuildCatalogIds()
    {
        // Reserves the catalog display-name keys and the bare past-race base keys such as "rank".
        // It does not reserve the generated "past{n}_rank" names.
        var reserved = new HashSet<string>(ColumnKeys.ToDisplayName.Keys);
        foreach (var key in PastRaceColumnKeys.AllKeys)
        {
            reserved.Add(key);
        }

        return reserved;
    }
}
