/*
 * Turns dataset column keys into UI names for the dataset-generation confirmation dialog.
 * BuildUserFeatureNames first collects user feature ids into a lookup table. Resolve then checks
 * each key against that table, then the pastN_ pattern, then TorokuRaceCount, and finally the
 * standard ColumnKeys table. DescribeExcludedColumns runs every excluded key through Resolve to
 * build one warning line.
 */
using System.Text.RegularExpressions;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.Services.DatasetGeneration;

/// <summary>
/// データセット生成確認ダイアログで使う表示名。
///
/// 自動算出式特徴量（FeatureSpecSet）と取り込み特徴量（ImportedFeatureSet）の
/// 列 id を、過去走列・標準列と合わせて UI 表示名へ解決する。
/// </summary>
public static class DatasetColumnDisplayNames
{
    /// <summary>
    /// For example, 13 excluded columns show the first 10 names followed by " ほか3件".
    /// </summary>
    private const int MaxExcludedNamesShown = 10;

    /// <summary>
    /// ユーザー定義の特徴量（自動算出式・取り込み）の列を、id → 名前 の辞書にする。
    /// 空なら空辞書。
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> BuildUserFeatureNames(
        FeatureSpecSet? derived,
        ImportedFeatureSet? imported)
    {
        var table = new System.Collections.Generic.Dictionary<string, string>();
        // Entries are written with the indexer, so a later entry with the same id overwrites an
        // earlier one. Imported definitions are processed after derived specs, so an imported id
        // that matches a derived id keeps the imported name. Specs with an empty id or name are
        // skipped, and those keys fall through to the later rules in Resolve.
        foreach (var spec in derived?.Specs ?? [])
            if (!string.IsNullOrEmpty(spec.Id) && !string.IsNullOrEmpty(spec.Name))
                table[spec.Id] = spec.Name;
        // 取り込み特徴量の列。
        foreach (var def in imported?.Definitions ?? [])
            if (!string.IsNullOrEmpty(def.Id) && !string.IsNullOrEmpty(def.Name))
                table[def.Id] = def.Name;
        return table;
    }

    public static string Resolve(
        string key,
        System.Collections.Generic.IReadOnlyDictionary<string, string> userFeatureNames)
    {
        // User names are checked first, so a user feature whose id looks like "past2_x" or a
        // standard key still shows its user-given name.
        if (userFeatureNames.TryGetValue(key, out var userName)) return userName;
        // For example, "past3_Bamei" gives n = 3 and subKey "Bamei". The final group is greedy, so
        // "past12_a_b" gives subKey "a_b". A digit run too large for int fails TryParse, and that
        // key falls through to the later checks.
        var pastMatch = Regex.Match(key, @"^past(\d+)_(.+)$");
        if (pastMatch.Success && int.TryParse(pastMatch.Groups[1].Value, out var n))
        {
            var subKey = pastMatch.Groups[2].Value;
            // "exists" is answered here and never passed to PastRaceColumnKeys; "past2_exists"
            // becomes "前2走 出走有無".
            return subKey == "exists"
                ? $"前{n}走 出走有無"
                : PastRaceColumnKeys.GetPastNDisplayName(subKey, n);
        }
        // This key gets a fixed fallback name, so it never shows as the raw key, even when
        // Definitions has no entry for it.
        if (key == "TorokuRaceCount")
            return PastRaceColumnKeys.Definitions.TryGetValue(key, out var def)
                ? def.DisplayName
                : "登録レース数";
        // 未登録キーは生キー文字列のまま返る。
        return ColumnKeys.GetDisplayName(key);
    }

    /// <summary>
    /// 値が1件も入っていないため出力から除外した列を1行にまとめる。
    /// 先頭の10件までを表示名で並べ、残りは件数だけを足す。
    /// </summary>
    public static string DescribeExcludedColumns(
        System.Collections.Generic.IReadOnlyList<string> excludedColumns,
        System.Collections.Generic.IReadOnlyDictionary<string, string> userFeatureNames)
    {
        // An empty list returns an empty string, with no warning prefix.
        if (excludedColumns.Count == 0) return string.Empty;

        var resolved = excludedColumns.Select(c => Resolve(c, userFeatureNames)).ToList();
        var head = string.Join("、", resolved.Take(MaxExcludedNamesShown));
        var more = resolved.Count > MaxExcludedNamesShown
            ? $" ほか{resolved.Count - MaxExcludedNamesShown}件"
            : string.Empty;
        // The count in the message is the full total, not the number of names shown in head.
        return $"⚠ 値が1件も無かったため、次の{resolved.Count}件の列をデータセットから除外しました: {head}{more}";
    }
}
