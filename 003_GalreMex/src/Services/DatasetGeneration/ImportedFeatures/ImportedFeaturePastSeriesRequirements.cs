/*
 * Scans derived feature specs for Window and Change operators whose source key is the ID of an
 * imported feature. For each such ID it records the largest number of past races needed, clamped
 * to 1..MaxLookback. RequiresFullLookupLoad combines that map with the definitions to decide
 * whether preloading must cover every race. This is only needed when a referenced feature joins by
 * race or by race and horse, because only those keys contain a past race's ID.
 */
using GalreMex.Services.DatasetGeneration.DerivedFeatures;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 派生特徴量が過去のレースの値（past{N}_{Id}）として参照する持込特徴量と、その必要な走数を集める。
/// </summary>
/// <remarks>
/// 持込特徴量は過去のレースの列として抽出されないため、Window の参照元・Change の比較対象が持込特徴量なら、
/// 過去のレースのレースIDで持込の値を引いて past{N}_{Id} を埋める必要がある。
/// </remarks>
public static class ImportedFeaturePastSeriesRequirements
{
    /// <summary>
    /// 持込特徴量 Id → 必要な過去のレース数（1..<see cref="DerivedFeaturePastRaceProvisioning.MaxLookback"/>）。
    /// 該当が無ければ空。
    /// </summary>
    public static IReadOnlyDictionary<string, int> Collect(FeatureSpecSet? derived, ImportedFeatureSet? imported)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Without derived specs or imported definitions, no past series can refer to an imported
        // feature, so the map stays empty.
        if (derived?.Specs is not { Count: > 0 } || imported?.Definitions is not { Count: > 0 })
        {
            return result;
        }

        // Null definitions and definitions with an empty ID are skipped; IDs are matched with an
        // ordinal comparison, the same as the result map.
        var importedIds = new HashSet<string>(
            imported.Definitions.Where(d => d is not null && !string.IsNullOrEmpty(d.Id)).Select(d => d.Id),
            StringComparer.Ordinal);

        foreach (var spec in derived.Specs)
        {
            if (spec is null)
            {
                continue;
            }

            // A spec goes into at most one branch, chosen by its Operator; a Window spec uses its
            // WindowSize, and a Change spec uses its effective window size from PastBaseKey.
            if (spec.Operator == DerivedFeatureOperator.Window
                && spec.Window != null
                && !string.IsNullOrEmpty(spec.Window.SourceColumnKey)
                && importedIds.Contains(spec.Window.SourceColumnKey))
            {
                Raise(result, spec.Window.SourceColumnKey, spec.Window.WindowSize);
            }
            else if (spec.Operator == DerivedFeatureOperator.Change
                     && spec.Change != null
                     && !string.IsNullOrEmpty(spec.Change.PastBaseKey)
                     && importedIds.Contains(spec.Change.PastBaseKey))
            {
                Raise(result, spec.Change.PastBaseKey, spec.Change.GetEffectiveWindowSize());
            }
        }

        return result;
    }

    /// <summary>
    /// 対象レースだけでなく全レースの値を読み込む必要があるか。
    /// 過去のレースの値を引く持込特徴量がレース単位・出走単位の結合なら、過去のレースのレースIDの値も要るため true。
    /// 馬単位の結合はレースIDで絞り込まないので false。
    /// </summary>
    public static bool RequiresFullLookupLoad(
        IReadOnlyDictionary<string, int>? requirements,
        IEnumerable<ImportedFeatureDefinition>? definitions)
    {
        if (requirements is not { Count: > 0 } || definitions is null)
        {
            return false;
        }

        // A requirement on a Horse-joined feature alone returns false, because its keys hold no
        // race ID and the target-race filter does not limit them.
        return definitions.Any(d => d is not null
            && requirements.ContainsKey(d.Id)
            && d.JoinKind is ImportedFeatureJoinKind.Race or ImportedFeatureJoinKind.RaceHorse);
    }

    private static void Raise(Dictionary<string, int> result, string id, int windowSize)
    {
        // A window size of 0 or below is raised to 1, and a size above MaxLookback is capped.
        var size = Math.Clamp(windowSize, 1, DerivedFeaturePastRaceProvisioning.MaxLookback);
        // The largest size wins across specs; for example, a Window of 5 and then a Change of 3 on
        // the same ID leave 5.
        result[id] = result.TryGetValue(id, out var current) ? Math.Max(current, size) : size;
    }
}
