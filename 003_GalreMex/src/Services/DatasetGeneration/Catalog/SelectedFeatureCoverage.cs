/*
 * Checks which selected derived and imported features are absent from a set of columns, and turns
 * the missing display names into warning text. MissingFeatures builds (column key, display name)
 * pairs from both sets and keeps those whose key the caller's isPresent predicate rejects.
 * MissingDisplayNames keeps only the names, which ModelWarning or DatasetWarning then format, or
 * turn into an empty string when none are missing.
 */
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.Services.DatasetGeneration.Catalog;

/// <summary>
/// 選択した派生特徴・取込特徴が、データセットやモデルの列に揃っているかの判定と警告文
/// </summary>
public static class SelectedFeatureCoverage
{
    /// <summary>
    /// 列に無い選択特徴を (列キー, 表示名) で返す。派生特徴は出力列名、取込特徴は ID が列キー
    /// </summary>
    public static List<(string, string)> MissingFeatures(
        FeatureSpecSet? derivedFeatures, ImportedFeatureSet? importedFeatures, Func<string, bool> isPresent)
    {
        // A derived spec uses its Name as both key and label, so a spec named "x" yields ("x",
        // "x"); a null set contributes nothing.
        var selected = (derivedFeatures?.Specs ?? []).Select(s => (s.Name, s.Name))
            .Concat((importedFeatures?.Definitions ?? []).Select(d => (d.Id, d.Name)));
        // Distinct compares whole pairs, so two entries with the same key but different labels
        // both remain.
        return selected.Where(f => !isPresent(f.Item1)).Distinct().ToList();
    }

    /// <summary>列に無い選択特徴の表示名</summary>
    public static List<string> MissingDisplayNames(
        FeatureSpecSet? derivedFeatures, ImportedFeatureSet? importedFeatures, Func<string, bool> isPresent)
        => MissingFeatures(derivedFeatures, importedFeatures, isPresent).Select(f => f.Item2).ToList();

    /// <summary>モデル向けの警告文（欠けが無ければ空文字）</summary>
    public static string ModelWarning(IReadOnlyCollection<string> missingNames)
        => missingNames.Count == 0
            ? string.Empty
            : $"選択した特徴量のうち {missingNames.Count} 件がこのモデルの学習に使われていません: {string.Join(", ", missingNames)}";

    /// <summary>
    /// データセット向けの警告文（欠けが無ければ空文字）。allExcluded が true なら全件が値の無い列として除外されたことを添える
    /// </summary>
    public static string DatasetWarning(IReadOnlyCollection<string> missingNames, bool? allExcluded)
    {
        if (missingNames.Count == 0) return string.Empty;
        var message = $"選択した特徴量のうち {missingNames.Count} 件がデータセットにありません: {string.Join(", ", missingNames)}";
        // Only an explicit true adds the note; false and null both leave the plain message.
        return allExcluded == true ? message + "（すべて値が1件も無い列として除外されました）" : message;
    }
}
