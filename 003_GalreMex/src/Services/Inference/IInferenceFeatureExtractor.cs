using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// 推論時にレースの出走馬から学習時と同じ特徴量を抽出する
/// </summary>
public interface IInferenceFeatureExtractor
{
    /// <summary>指定レースの全出走馬について特徴量を抽出</summary>
    Task<RaceExtractionResult> ExtractFeaturesForRaceAsync(
        RA race,
        IReadOnlyList<SE> horses,
        WH horseWeight,
        IReadOnlyList<string> featureColumns,
        RaceChanges? raceChanges = null,
        FeatureSpecSet? derivedFeatures = null,
        ImportedFeatureSet? importedFeatures = null,
        ImportedFeatureLookup? importedLookup = null);
}
