/*
 * Builds the effective imported-feature set by appending, after the configured definitions,
 * injection-only copies of library definitions that derived specs use as sources. ComputeEffective
 * walks the specs in order and collects each spec's source keys through
 * DerivedFeatureBlockSourceKeys.Collect. It skips keys that are derived ids or already known, and
 * clones each remaining key that the library holds once. When nothing is added, the configured
 * object itself is returned. HasInjectionOnly tells whether a set holds any such injection-only
 * definition.
 */
using GalreMex.Services.DatasetGeneration.DerivedFeatures;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 派生特徴量が参照する持込特徴量を、注入限定（<see cref="ImportedFeatureDefinition.InjectionOnly"/>）の
/// 定義として補う。
/// </summary>
/// <remarks>
/// 派生特徴量は持込特徴量の値を参照元にできるが、その持込特徴量を学習列として選んでいるとは限らない。
/// 選ばれていない参照元はライブラリ（ストア）の定義を複製して注入限定にし、値だけを行に注入する。
/// 利用者が明示した持込定義は一切変えない（加算のみ）。
/// </remarks>
public static class ImportedFeatureAutoProvisioning
{
    /// <summary>
    /// 設定の持込特徴量に、派生特徴量が参照する持込特徴量（注入限定）を派生の評価順に加えた実効セットを返す。
    /// 補うものが無ければ設定のセットをそのまま（null なら null）返す。
    /// </summary>
    /// <param name="configured">設定で選ばれた持込特徴量（null 可）</param>
    /// <param name="derived">派生特徴量（null 可）</param>
    /// <param name="storeDefinitionsById">ライブラリの定義の Id 索引（null なら補わない）</param>
    public static ImportedFeatureSet? ComputeEffective(
        ImportedFeatureSet? configured,
        FeatureSpecSet? derived,
        IReadOnlyDictionary<string, ImportedFeatureDefinition>? storeDefinitionsById)
    {
        // With no derived specs or an empty or null library there is nothing to resolve, so the
        // configured set, possibly null, is returned as is.
        if (derived?.Specs is not { Count: > 0 } || storeDefinitionsById is not { Count: > 0 })
        {
            return configured;
        }

        var configuredDefinitions = configured?.Definitions ?? new List<ImportedFeatureDefinition>();
        // This ordinal set grows as clones are added, so a source referenced by several specs is
        // copied only once.
        var knownIds = new HashSet<string>(
            configuredDefinitions.Where(d => d is not null).Select(d => d.Id),
            StringComparer.Ordinal);
        // A derived id is a derived column, never an imported source, even if the library happens
        // to hold the same id.
        var derivedIds = new HashSet<string>(
            derived.Specs.Where(s => s is not null).Select(s => s.Id),
            StringComparer.Ordinal);

        var added = new List<ImportedFeatureDefinition>();
        foreach (var spec in derived.Specs)
        {
            foreach (var key in DerivedFeatureBlockSourceKeys.Collect(spec))
            {
                if (derivedIds.Contains(key) || knownIds.Contains(key))
                {
                    continue;
                }

                // A key that the library does not hold is skipped without any error here.
                if (storeDefinitionsById.TryGetValue(key, out var stored) && stored is not null)
                {
                    knownIds.Add(key);
                    added.Add(CloneAsInjectionOnly(stored));
                }
            }
        }

        // Returning the same object keeps callers' configured set untouched when no source needed
        // adding.
        if (added.Count == 0)
        {
            return configured;
        }

        // Version falls back to the default of a fresh ImportedFeatureSet when nothing was
        // configured; configured definitions come first, clones after them.
        return new ImportedFeatureSet
        {
            Version = configured?.Version ?? new ImportedFeatureSet().Version,
            Definitions = configuredDefinitions.Concat(added).ToList(),
        };
    }

    /// <summary>
    /// 注入限定の定義を含むか。
    /// </summary>
    public static bool HasInjectionOnly(ImportedFeatureSet? set)
        => set?.Definitions?.Any(d => d is not null && d.InjectionOnly) == true;

    /// <summary>
    /// Copies every definition field but forces InjectionOnly to true, so the library's own object
    /// is not modified.
    /// </summary>
    private static ImportedFeatureDefinition CloneAsInjectionOnly(ImportedFeatureDefinition source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Description = source.Description,
        JoinKind = source.JoinKind,
        Scale = source.Scale,
        SourceFileName = source.SourceFileName,
        ImportedAt = source.ImportedAt,
        RowCount = source.RowCount,
        InjectionOnly = true,
    };
}
