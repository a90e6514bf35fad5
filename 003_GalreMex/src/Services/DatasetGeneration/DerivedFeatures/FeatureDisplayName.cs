/*
 * Turns a key into a display name by looking first in the derived spec set, then in the imported
 * feature definitions, then falling back to ColumnKeys.GetDisplayName. A match whose Name is empty
 * yields the key itself.
 */
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.FeatureList;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

public static class FeatureDisplayName
{
    public static string Resolve(
        string key,
        FeatureSpecSet? derivedSpecs,
        ImportedFeatureSet? importedFeatures = null)
    {
        // A null key yields an empty string and an empty key stays empty, with no lookup.
        if (string.IsNullOrEmpty(key))
        {
            return key ?? string.Empty;
        }

        var derived = derivedSpecs?.Specs?.FirstOrDefault(s => s.Id == key);
        if (derived != null)
        {
            return string.IsNullOrEmpty(derived.Name) ? key : derived.Name;
        }

        var imported = importedFeatures?.Definitions?.FirstOrDefault(d => d.Id == key);
        if (imported != null)
        {
            return string.IsNullOrEmpty(imported.Name) ? key : imported.Name;
        }

        return ColumnKeys.GetDisplayName(key);
    }
}
