/*
 * Builds a deep copy of a transformation map so that later edits to the source entries do not
 * reach the copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalreMex.Services.ModelConfig.Models;

internal static class TransformationConfigSnapshot
{
    public static Dictionary<string, TransformationConfig>? Create(
        IReadOnlyDictionary<string, TransformationConfig>? transformations)
    {
        // A null map yields null, not an empty dictionary.
        if (transformations == null)
        {
            return null;
        }

        // Each value gets a new TransformationConfig with every property copied, and each source
        // value must be non-null. The result uses the default string comparer, whatever comparer
        // the source had.
        return transformations.ToDictionary(
            pair => pair.Key,
            pair => new TransformationConfig
            {
                Type = pair.Value.Type,
                BinCount = pair.Value.BinCount,
                MissingValueStrategy = pair.Value.MissingValueStrategy,
                MinCategoryFrequency = pair.Value.MinCategoryFrequency,
                MaxCategories = pair.Value.MaxCategories,
                CoverageRatio = pair.Value.CoverageRatio,
                NumberOfBits = pair.Value.NumberOfBits
            });
    }
}
