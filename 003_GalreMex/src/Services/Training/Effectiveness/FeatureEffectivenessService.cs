/*
 * Builds a per-feature effectiveness list from a saved model's importance and return-contribution
 * dictionaries. Keys from both dictionaries are merged. Each key gets a display name, its raw
 * values, a percent share of the positive importance sum and a harmful flag from
 * FeatureImportanceThresholds.
 */
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Effectiveness;

public class FeatureEffectivenessService : IFeatureEffectivenessService
{
    /// <inheritdoc />
    public IReadOnlyList<FeatureEffectiveness> Compute(SavedModelInfo? model)
    {
        Dictionary<string, float>? importance = model?.FeatureImportance;
        Dictionary<string, float>? contribution = model?.FeatureReturnContribution;
        bool hasImportance = importance != null && importance.Count > 0;
        bool hasContribution = contribution != null && contribution.Count > 0;
        // A null model leaves both dictionaries null, so it ends here with an empty list, just
        // like a model whose dictionaries are both empty.
        if (!hasImportance && !hasContribution)
        {
            return Array.Empty<FeatureEffectiveness>();
        }

        // Only positive importances form the denominator: importances 3, 1 and -2 give a sum of 4
        // and percents 75, 25 and 0, and -2 is flagged harmful because -2 < -0.04.
        float positiveSum = hasImportance
            ? importance!.Values.Where(v => v > 0f).Sum()
            : 0f;

        var keys = new HashSet<string>();
        if (hasImportance) foreach (var k in importance!.Keys) keys.Add(k);
        if (hasContribution) foreach (var k in contribution!.Keys) keys.Add(k);

        // Features with importance come first, ordered by raw importance, and the rest follow
        // ordered by contribution.
        return keys
            .Select(key =>
            {
                // A key found only in the contribution dictionary gets HasImportance false and an
                // importance of 0.
                bool hasImp = hasImportance && importance!.TryGetValue(key, out _);
                float imp = hasImp ? importance![key] : 0f;
                float? ret = hasContribution && contribution!.TryGetValue(key, out var rc)
                    ? rc
                    : null;
                // Reaching here means some dictionary was non-empty, which requires a non-null
                // model.
                return new FeatureEffectiveness
                {
                    Key = key,
                    DisplayName = FeatureDisplayName.Resolve(
                        key, model!.DerivedFeatures, model.ImportedFeatures),
                    HasImportance = hasImp,
                    ImportanceRaw = imp,
                    ImportancePercent = hasImp && positiveSum > 0f
                        ? Math.Max(0f, imp) / positiveSum * 100.0
                        : 0.0,
                    IsHarmful = hasImp
                        && FeatureImportanceThresholds.IsHarmful(imp, positiveSum),
                    ReturnContributionRaw = ret,
                };
            })
            .OrderByDescending(e => e.HasImportance)
            .ThenByDescending(e => e.HasImportance ? e.ImportanceRaw : (e.ReturnContributionRaw ?? 0f))
            .ToList();
    }
}
