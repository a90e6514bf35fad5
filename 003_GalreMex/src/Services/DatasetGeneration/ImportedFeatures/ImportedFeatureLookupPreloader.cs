/*
 * Loads the imported feature values a model needs in a single store call before batch inference.
 * PreloadAsync returns the Empty lookup when there is no store or the model has no definitions.
 * Otherwise it asks ImportedFeaturePastSeriesRequirements whether derived features reach into past
 * races through a race-keyed join. If they do, it passes a null filter to LoadLookupAsync. If not,
 * it passes the distinct, non-empty IDs of the given races.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.Training.Models;
using Serilog;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 複数レースをまとめて推論する前に、モデルの持込特徴量の値を1回で読み込む。
/// レースごとにストアを引かないようにするため。
/// </summary>
public static class ImportedFeatureLookupPreloader
{
    /// <summary>
    /// モデルが使う持込特徴量の値を対象レース分だけ読み込む。
    /// 派生特徴量が過去のレースの持込値を参照する場合は全レース分を読み込む。
    /// 持込特徴量を使わないモデル・ストアが無い場合は <see cref="ImportedFeatureLookup.Empty"/>。
    /// </summary>
    /// <param name="model">推論に使うモデル</param>
    /// <param name="races">推論するレース</param>
    /// <param name="store">持込特徴量ストア（null 可）</param>
    public static async Task<ImportedFeatureLookup> PreloadAsync(
        SavedModelInfo model,
        IReadOnlyCollection<RA> races,
        IImportedFeatureStore? store)
    {
        ArgumentNullException.ThrowIfNull(model);

        var definitions = model.ImportedFeatures?.Definitions;
        // The property pattern treats a null list and an empty list the same way.
        if (store is null || definitions is not { Count: > 0 })
        {
            return ImportedFeatureLookup.Empty;
        }

        var requirements = ImportedFeaturePastSeriesRequirements.Collect(model.DerivedFeatures, model.ImportedFeatures);
        var loadFullRange = ImportedFeaturePastSeriesRequirements.RequiresFullLookupLoad(requirements, definitions);
        // A null filter asks the store for every race. Otherwise null races and races with an
        // empty Id are dropped, and duplicate IDs are removed with an ordinal comparison.
        IReadOnlyCollection<string>? raceIdFilter = loadFullRange
            ? null
            : (races ?? Array.Empty<RA>())
                .Where(r => r is not null && !string.IsNullOrEmpty(r.Id))
                .Select(r => r.Id)
                .Distinct(StringComparer.Ordinal)
                .ToList();

        // In full-range mode Races is logged as null, because there is no filter list to count.
        Log.Debug(
            "[ImportedFeatureLookupPreloader] 持込特徴量の事前読込: Definitions={DefinitionCount}, Races={RaceCount}, FullRange={FullRange}",
            definitions.Count, raceIdFilter?.Count, loadFullRange);

        return await store.LoadLookupAsync(definitions, raceIdFilter).ConfigureAwait(false);
    }
}
