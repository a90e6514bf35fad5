/*
 * Persists imported feature definitions and their values. Features are imported in Replace or
 * Merge mode and deleted by ID. The store loads lookups for a set of definitions, and can page
 * through or summarize one feature's stored values.
 */
using JvLinkWrapper.Models;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

public enum ImportedFeatureImportMode
{
    /// <summary>同じ特徴量 ID の定義・値を置き換えて取り込む（再取込・更新用途向け、デフォルト）。</summary>
    Replace,

    /// <summary>既存の値キーはそのまま残し、新規キーのみ追加する（件数カウント用途向け）。</summary>
    Merge,
}

public interface IImportedFeatureStore
{
    Task<IReadOnlyList<ImportedFeatureDefinition>> GetAllDefinitionsAsync();

    Task<ImportedFeatureDefinition> GetDefinitionAsync(string id);

    /// <summary>
    /// Mode defaults to Replace, so a call that omits it replaces the feature's existing definition
    /// and values.
    /// </summary>
    Task ImportAsync(
        ImportedFeatureDefinition definition,
        IReadOnlyList<ImportedFeatureRow> rows,
        ImportedFeatureImportMode mode = ImportedFeatureImportMode.Replace
    );

    Task DeleteAsync(string id);

    /// <summary>
    /// The race ID filter is optional, and leaving it null applies no race filter.
    /// </summary>
    Task<ImportedFeatureLookup> LoadLookupAsync(
        IReadOnlyCollection<ImportedFeatureDefinition> definitions,
        IReadOnlyCollection<string>? raceIdFilter = null
    );

    /// <summary>
    /// limit caps how many values come back; keyFilter is optional.
    /// </summary>
    Task<ImportedFeatureValuesPage> GetValuesPageAsync(string featureId, int limit, string? keyFilter = null);

    Task<ImportedFeatureValueStats> GetValueStatsAsync(string featureId);
}
