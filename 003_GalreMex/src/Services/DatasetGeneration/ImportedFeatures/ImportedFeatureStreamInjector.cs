/*
 * Adds imported feature values to each row of an async DatasetRow stream, looking them up by the
 * row's race id and its KettoNum identifier. Optionally, it also adds one column per past race for
 * the features listed in the requirements. Rows are changed in place and yielded lazily as they
 * arrive.
 */
using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// DatasetRow ストリームに取り込み特徴量を挿入する共通ヘルパ。
/// </summary>
public static class ImportedFeatureStreamInjector
{
    public static async IAsyncEnumerable<DatasetRow> Process(
        IAsyncEnumerable<DatasetRow> source,
        ImportedFeatureSet? importedFeatures,
        ImportedFeatureLookup lookup,
        IReadOnlyDictionary<string, int>? pastSeriesRequirements = null)
    {
        var definitions = importedFeatures?.Definitions;
        // With no definitions, rows pass through untouched and the requirements are ignored.
        if (definitions is null || definitions.Count == 0)
        {
            await foreach (var r in source) yield return r;
            yield break;
        }

        Dictionary<string, ImportedFeatureDefinition>? pastSeriesFeatureMap = null;
        // The map stays null when there are no requirements, and later code uses that null to skip
        // all past-race work.
        if (pastSeriesRequirements != null && pastSeriesRequirements.Count > 0)
        {
            pastSeriesFeatureMap = new Dictionary<string, ImportedFeatureDefinition>();
            foreach (var def in definitions)
                pastSeriesFeatureMap[def.Id] = def;
        }

        await foreach (var row in source)
        {
            // A missing or null KettoNum becomes an empty string, which is still passed to the
            // lookup.
            var kettoNum = row.Identifiers.TryGetValue("KettoNum", out var kn)
                ? kn?.ToString() ?? string.Empty : string.Empty;
            foreach (var def in definitions)
                row.Features[def.Id] = lookup.GetValue(def, row.RaceId, kettoNum);

            if (pastSeriesFeatureMap != null)
            {
                foreach (var (featureId, maxRaces) in pastSeriesRequirements!)
                {
                    // Required ids that have no matching definition produce no columns.
                    if (!pastSeriesFeatureMap.TryGetValue(featureId, out var def))
                        continue;
                    // For example, maxRaces 3 writes the keys for n = 1, 2 and 3, while zero or a
                    // negative value writes none.
                    for (var n = 1; n <= maxRaces; n++)
                    {
                        var key = PastRaceColumnKeys.GetPastNKey(featureId, n);
                        object? value = null;
                        if (row.PastRaceIds != null &&
                            row.PastRaceIds.TryGetValue(n, out var pastRaceId))
                        {
                            value = lookup.GetValue(def, pastRaceId, kettoNum);
                        }
                        // Null is stored when the past race is unknown, so every row gets the same
                        // set of columns.
                        row.Features[key] = value;
                    }
                }
            }

            yield return row;
        }
    }
}
