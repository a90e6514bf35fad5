using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.Services.DatasetGeneration.Catalog;

/// <summary>
/// 選択した派生特徴量・持込特徴量が、データセット(またはモデルの変換統計)に列として揃っているかを調べ、警告文を作る。
/// </summary>
/// <remarks>
/// 全行が欠損の列はデータセット生成時に除外されるため、選択したのに列が無い特徴量がありうる。
/// 注入限定の持込特徴量は列にならないので対象外。
/// </remarks>
public static class SelectedFeatureCoverage
{
    /// <summary>警告文に並べる名前の最大件数(超えた分は「ほかN件」)。</summary>
    private const int MaxListedNames = 5;

    /// <summary>
    /// 列として見つからない選択特徴量(列キー, 表示名)を、派生 → 持込の順に返す。
    /// </summary>
    /// <param name="derived">派生特徴量</param>
    /// <param name="imported">持込特徴量</param>
    /// <param name="isPresent">列キーが列として存在するか</param>
    public static IReadOnlyList<(string Key, string DisplayName)> MissingFeatures(
        FeatureSpecSet? derived,
        ImportedFeatureSet? imported,
        Func<string, bool> isPresent)
    {
        ArgumentNullException.ThrowIfNull(isPresent);
        var missing = new List<(string Key, string DisplayName)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var spec in derived?.Specs ?? [])
        {
            if (spec is null || string.IsNullOrEmpty(spec.Id) || !seen.Add(spec.Id))
                continue;
            if (!isPresent(spec.Id))
                missing.Add((spec.Id, string.IsNullOrWhiteSpace(spec.Name) ? spec.Id : spec.Name));
        }

        foreach (var definition in imported?.Definitions ?? [])
        {
            if (definition is null || definition.InjectionOnly || string.IsNullOrEmpty(definition.Id) || !seen.Add(definition.Id))
                continue;
            if (!isPresent(definition.Id))
                missing.Add((definition.Id, string.IsNullOrWhiteSpace(definition.Name) ? definition.Id : definition.Name));
        }

        return missing;
    }

    /// <summary>
    /// 列として見つからない選択特徴量の表示名を返す。
    /// </summary>
    public static IReadOnlyList<string> MissingDisplayNames(
        FeatureSpecSet? derived,
        ImportedFeatureSet? imported,
        Func<string, bool> isPresent)
        => MissingFeatures(derived, imported, isPresent).Select(f => f.DisplayName).ToList();

    /// <summary>
    /// データセット一覧に出す警告文。見つからない特徴量が無ければ空文字。
    /// </summary>
    /// <param name="missingNames">見つからない特徴量の表示名</param>
    /// <param name="allExcludedAsAllNull">
    /// すべて全行欠損で除外された列か(true)、そうでないものがあるか(false)、判定できないか(null: 古いデータセット)
    /// </param>
    public static string DatasetWarning(IReadOnlyCollection<string> missingNames, bool? allExcludedAsAllNull)
    {
        if (missingNames is null || missingNames.Count == 0)
            return string.Empty;

        var list = FormatNames(missingNames);
        return allExcludedAsAllNull == true
            ? $"選択した特徴量のうち {missingNames.Count} 件（{list}）は全行が欠損のため、データセットから除外されています。期間や条件を見直してください。"
            : $"選択した特徴量のうち {missingNames.Count} 件（{list}）がデータセットに含まれていません。データセットを作り直してください。";
    }

    /// <summary>
    /// モデル一覧に出す警告文。学習に使われなかった選択特徴量が無ければ空文字。
    /// </summary>
    /// <param name="missingNames">変換統計に含まれない特徴量の表示名</param>
    public static string ModelWarning(IReadOnlyCollection<string> missingNames)
    {
        if (missingNames is null || missingNames.Count == 0)
            return string.Empty;

        return $"選択した特徴量のうち {missingNames.Count} 件（{FormatNames(missingNames)}）はこのモデルの学習に使われていません（データセットで全行が欠損だった可能性があります）。";
    }

    private static string FormatNames(IReadOnlyCollection<string> names)
    {
        var listed = string.Join("、", names.Take(MaxListedNames));
        return names.Count > MaxListedNames
            ? $"{listed} ほか{names.Count - MaxListedNames}件"
            : listed;
    }
}
