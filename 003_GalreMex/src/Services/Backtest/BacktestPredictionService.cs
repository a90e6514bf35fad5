/*
 * Builds backtest predictions for every race that matches a saved model's training filter within
 * an optional date range. GeneratePredictionsAsync fetches the races, loads the model and preloads
 * imported features for all races in one pass. It then walks the races one at a time, gathering
 * the horses, place payouts and latest O1 odds for each, and hands them to
 * GeneratePredictionsForRaceAsync. That method extracts features, applies the model's
 * transformation stats, runs inference and returns scored, ranked predictions. Whole-run problems
 * come back as Failure results instead of exceptions, while per-race problems are counted and
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JvLinkWrapper.Models;
using JvLinkWrapper.Enums;
using GalreMex.Infrastructure;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Inference;
using GalreMex.Services.Inference.Models;
using Serilog;

namespace GalreMex.Services.Backtest;

public class BacktestPredictionService : IBacktestPredictionService
{
    private readonly IRaceDataService _raceDataService;
    private readonly IModelInferenceService _inferenceService;
    private readonly IInferenceFeatureExtractor _featureExtractor;
    private readonly IInferenceTransformService _transformService;
    /// <summary>
    /// Optional and may be null; it is passed unchanged to the imported-feature preloader, which
    /// receives it as its third argument.
    /// </summary>
    private readonly GalreMex.Services.DatasetGeneration.ImportedFeatures.IImportedFeatureStore? _importedFeatureStore;

    public BacktestPredictionService(
        IRaceDataService raceDataService,
        IModelInferenceService inferenceService,
        IInferenceFeatureExtractor featureExtractor,
        IInferenceTransformService transformService,
        GalreMex.Services.DatasetGeneration.ImportedFeatures.IImportedFeatureStore? importedFeatureStore = null)
    {
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _inferenceService = inferenceService ?? throw new ArgumentNullException(nameof(inferenceService));
        _featureExtractor = featureExtractor ?? throw new ArgumentNullException(nameof(featureExtractor));
        _transformService = transformService ?? throw new ArgumentNullException(nameof(transformService));
        _importedFeatureStore = importedFeatureStore;
    }

    /// <inheritdoc />
    public async Task<BacktestPredictionResult> GeneratePredictionsAsync(
        Training.Models.SavedModelInfo modelInfo,
        DateTime? startDate,
        DateTime? endDate,
        IProgress<BacktestPredictionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A null model is reported as a Failure result before the try block, so callers never see
        // an exception for it.
        if (modelInfo == null)
        {
            return BacktestPredictionResult.Failure("モデル情報がnullです");
        }

        try
        {
            // Races are selected with the same filter the model was trained with, so a model
            // without one cannot be backtested.
            if (modelInfo.TrainingFilter == null)
            {
                return BacktestPredictionResult.Failure("モデルにTrainingFilterが設定されていません");
            }
            Log.Information("学習時フィルタを適用してレース取得: モデル={ModelName}", modelInfo.Name);

            var racesResult = await _raceDataService.GetRacesByFilterAsync(modelInfo.TrainingFilter, startDate, endDate);

            if (!racesResult.IsSuccess)
            {
                return BacktestPredictionResult.Failure("レースデータの取得に失敗しました: " + racesResult.ErrorMessage);
            }

            var races = racesResult.Value;
            // No races is a Success with all counters at zero, not a Failure; the model is not
            // loaded in this case.
            if (races == null || races.Count == 0)
            {
                Log.Information("指定期間内にレースが見つかりませんでした: {StartDate} - {EndDate}", startDate, endDate);
                return BacktestPredictionResult.Success(
                    new Dictionary<string, List<BacktestPrediction>>(),
                    processedRaceCount: 0,
                    totalPredictionCount: 0,
                    skippedRaceCount: 0,
                    oddsCheckedRaceCount: 0,
                    oddsMissingRaceCount: 0);
            }

            Log.Information("バックテスト予測生成開始: {RaceCount}レース, モデル={ModelName}",
                races.Count, modelInfo.Name);

            var modelResult = await _inferenceService.LoadModelAsync(modelInfo);
            if (!modelResult.IsSuccess)
            {
                return BacktestPredictionResult.Failure("モデルのロードに失敗: " + modelResult.ErrorMessage);
            }
            var loadedModel = modelResult.Value;

            // This check comes after loading but before any race is processed. The per-race method
            // dereferences TransformationStats with the null-forgiving operator, and that is only
            // sound because of this check.
            if (modelInfo.TransformationStats == null)
            {
                return BacktestPredictionResult.Failure(
                    "モデルにTransformationStatsが設定されていません。学習時の変換統計情報が必要です。");
            }

            // ImportedFeature を全レース一括プリロード
            var importedLookup = await Task.Run(() =>
                GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureLookupPreloader
                    .PreloadAsync(modelInfo, races, _importedFeatureStore));

            var predictionsByRaceId = new Dictionary<string, List<BacktestPrediction>>();
            var processedCount = 0;
            var totalPredictions = 0;
            var skippedCount = 0;
            var oddsCheckedCount = 0;
            var oddsMissingCount = 0;
            // Sets how often a progress report carries a snapshot: every 10 processed races, or
            // about every 5% of the races when that is larger. For example, 100 races gives
            // max(10, 5) = 10, and 1000 races gives max(10, 50) = 50.
            var partialUpdateInterval = Math.Max(10, races.Count / 20);

            // The loop runs off the caller's thread, but races are still handled one after
            // another, so the captured counters and dictionary are never touched concurrently.
            await Task.Run(async () =>
            {
                foreach (var race in races)
                {
                    // Cancellation is checked once per race; the OperationCanceledException it
                    // throws is turned into a Failure below, and the predictions gathered so far
                    // are dropped.
                    cancellationToken.ThrowIfCancellationRequested();

                    var raceId = race.Id;
                    // A race with an empty id is skipped without incrementing processedCount, so
                    // it appears in none of the returned counters.
                    if (string.IsNullOrEmpty(raceId))
                    {
                        Log.Warning("レースIDが空またはnullです。スキップします。");
                        continue;
                    }

                    // A snapshot is attached only when processedCount is a nonzero multiple of the
                    // interval and at least one race already has predictions. The copy constructor
                    // copies the dictionary's entries, but each entry still points to the same
                    // prediction list.
                    var shouldUpdatePartial = processedCount > 0 && processedCount % partialUpdateInterval == 0 && predictionsByRaceId.Count > 0;
                    // Progress is reported for each race before its data is fetched, so
                    // CurrentRaceIndex counts races that may later turn out to yield no
                    // predictions.
                    progress?.Report(new BacktestPredictionProgress
                    {
                        CurrentRaceIndex = processedCount + 1,
                        TotalRaces = races.Count,
                        CurrentRaceId = raceId,
                        Message = $"予測生成中: {raceId}",
                        PartialPredictions = shouldUpdatePartial
                            ? new Dictionary<string, List<BacktestPrediction>>(predictionsByRaceId)
                            : null
                    });

                    var horsesResult = _raceDataService.GetHorsesByRaceId(raceId);
                    // A race without horses counts as processed but not as skipped, and
                    // oddsCheckedCount is not incremented for it.
                    if (!horsesResult.IsSuccess || horsesResult.Value == null || horsesResult.Value.Count == 0)
                    {
                        Log.Debug("出走馬情報の取得に失敗またはデータなし: {RaceId}", raceId);
                        processedCount++;
                        continue;
                    }

                    var horses = horsesResult.Value;

                    var payoutResult = _raceDataService.GetPayoutByRaceId(raceId);
                    // If payouts are missing, the empty dictionary makes every ActualPlacePayout
                    // default to 0 instead of failing the race.
                    var placePayouts = payoutResult.IsSuccess && payoutResult.Value != null
                        ? BacktestOddsCollector.CollectPlacePayouts(payoutResult.Value.PayoutFukusyo)
                        : new Dictionary<int, int>();

                    var oddsResult = _raceDataService.GetLatestO1Odds(raceId);
                    // This counter is incremented for each race that reaches this point, so
                    // oddsCheckedCount minus oddsMissingCount is the number of races that had O1
                    // odds.
                    oddsCheckedCount++;
                    var winOdds = new Dictionary<int, decimal>();
                    var placeOddsMin = new Dictionary<int, decimal>();
                    var placeOddsMax = new Dictionary<int, decimal>();

                    // Missing odds do not stop the race; the empty dictionaries make FinalOdds and
                    // both place-odds fields 0 for every horse.
                    if (!oddsResult.IsSuccess || oddsResult.Value == null)
                    {
                        oddsMissingCount++;
                        Log.Debug("[BacktestPredictionService] O1 オッズが取得できません: RaceId={RaceId}", raceId);
                    }
                    else
                    {
                        (winOdds, placeOddsMin, placeOddsMax) =
                            BacktestOddsCollector.CollectOdds(oddsResult.Value);
                    }

                    var (predictions, wasSkipped) = await GeneratePredictionsForRaceAsync(
                        loadedModel, race, horses, winOdds, placeOddsMin, placeOddsMax,
                        placePayouts, importedLookup, cancellationToken);
                    // Only incomplete features or failed inference set wasSkipped; a race with no
                    // eligible horses returns an empty list with wasSkipped false.
                    if (wasSkipped)
                    {
                        skippedCount++;
                    }
                    // Races that yield no predictions get no key, so the result dictionary can
                    // hold fewer races than processedCount.
                    if (predictions.Count > 0)
                    {
                        predictionsByRaceId[raceId] = predictions;
                        totalPredictions += predictions.Count;
                    }
                    processedCount++;
                }
            }, cancellationToken);

            Log.Information(
                "バックテスト予測生成完了: {ProcessedCount}レース, {TotalPredictions}予測, {SkippedCount}スキップ, オッズ欠落{OddsMissingCount}レース",
                processedCount, totalPredictions, skippedCount, oddsMissingCount);
            return BacktestPredictionResult.Success(
                predictionsByRaceId,
                processedCount,
                totalPredictions,
                skippedCount,
                oddsCheckedCount,
                oddsMissingCount);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run returns a Failure, so its counters are discarded; only snapshots
            // already sent through progress survive.
            Log.Information("バックテスト予測生成がキャンセルされました");
            return BacktestPredictionResult.Failure("バックテスト予測生成がキャンセルされました");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "バックテスト予測生成中にエラーが発生しました");
            // Any other exception thrown during the run, including one from the services, also
            // ends it as a Failure carrying the exception message.
            return BacktestPredictionResult.Failure($"予測生成中にエラーが発生しました: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the predictions for one race and whether the race counted as skipped. The caller
    /// supplies odds and payouts keyed by horse number (umaban); a number missing from a dictionary
    /// becomes 0.
    /// </summary>
    private async Task<(List<BacktestPrediction> Predictions, bool WasSkipped)> GeneratePredictionsForRaceAsync(
        LoadedModel loadedModel,
        RA race,
        IReadOnlyList<SE> horses,
        Dictionary<int, decimal> winOdds,
        Dictionary<int, decimal> placeOddsMin,
        Dictionary<int, decimal> placeOddsMax,
        Dictionary<int, int> placePayouts,
        GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureLookup importedLookup,
        CancellationToken cancellationToken)
    {
        var modelInfo = loadedModel.ModelInfo;

        WH? horseWeights = null;
        // Weights are fetched only when the model needs them; if the fetch fails, null is passed
        // on and the extractor handles the missing weights.
        if (modelInfo.RequiresHorseWeight)
        {
            var weightResult = _raceDataService.GetHorseWeightsByRaceId(race.Id);
            if (weightResult.IsSuccess)
            {
                horseWeights = weightResult.Value;
            }
        }

        // Horses with a horse number of 0 or less, and horses that IsHorseExcluded flags as
        // non-starters, are dropped before feature extraction.
        var linkableHorses = horses
            .Where(h => h.Umaban > 0 && !IsHorseExcluded(h))
            .ToList();
        if (linkableHorses.Count == 0)
        {
            Log.Debug("[BacktestPredictionService] 有効な馬がいないためスキップ: RaceId={RaceId}", race.Id);
            return (new List<BacktestPrediction>(), false);
        }

        // The feature columns requested are exactly the keys of the training-time column
        // statistics, so extraction matches what the transform expects.
        var columns = modelInfo.TransformationStats!.ColumnStats.Keys.ToList();
        RaceExtractionResult extraction;
        extraction = await _featureExtractor.ExtractFeaturesForRaceAsync(
            race,
            linkableHorses,
            horseWeights,
            columns,
            raceChanges: null,
            derivedFeatures: modelInfo.DerivedFeatures,
            importedFeatures: modelInfo.ImportedFeatures,
            importedLookup: importedLookup);
        // If any feature is incomplete, the whole race is skipped instead of predicting for only
        // some of its horses.
        if (!extraction.IsComplete)
        {
            var skipReason = $"特徴量欠損: {extraction.GetSkipReason()}";
            return (await SkipRaceAsync(race.Id, skipReason), true);
        }
        // The features and the horse numbers both come from the same HorseResults sequence, so
        // they stay aligned by index when passed to RunInference.
        var featuresBatch = extraction.HorseResults.Select(r => r.Features).ToList();
        var transformedFeatures = _transformService.TransformBatch(featuresBatch, modelInfo.TransformationStats);
        var umabanBatch = extraction.HorseResults.Select(r => r.Umaban).ToArray();
        var inferenceResult = _inferenceService.RunInference(loadedModel, transformedFeatures, umabanBatch);

        if (!inferenceResult.IsSuccess)
        {
            Log.Warning("[BacktestPredictionService] 推論失敗のためスキップ: RaceId={RaceId}, Error={Error}", race.Id, inferenceResult.ErrorMessage);
            return (await SkipRaceAsync(race.Id, $"推論失敗: {inferenceResult.ErrorMessage}"), true);
        }

        var predictions = new List<BacktestPrediction>();
        foreach (var score in inferenceResult.Scores)
        {
            var umaban = score.Umaban;
            // The actual finishing position is looked up in the full horse list; a score whose
            // horse number matches no horse there is dropped.
            var horse = horses.FirstOrDefault(h => h.Umaban == umaban);
            if (horse == null) continue;

            predictions.Add(new BacktestPrediction
            {
                RaceId = race.Id,
                Umaban = umaban,
                Score = score.Score,
                Probability = 0.0,
                ActualRank = horse.KakuteiJyuni,
                FinalOdds = winOdds.TryGetValue(umaban, out var odds) ? odds : 0m,
                FinalPlaceOddsMin = placeOddsMin.TryGetValue(umaban, out var placeMin) ? placeMin : 0m,
                FinalPlaceOddsMax = placeOddsMax.TryGetValue(umaban, out var placeMax) ? placeMax : 0m,
                ActualPlacePayout = placePayouts.TryGetValue(umaban, out var actualPlacePayout) ? actualPlacePayout : 0
            });
        }
        // This runs after the list is complete, so it sees every horse in the race together with
        // the raw scores, the task type, the target type and the score direction.
        BacktestPredictionScoring.NormalizeProbabilities(
            predictions, modelInfo.TaskType, inferenceResult.Scores,
            modelInfo.TargetType, modelInfo.ScoreDirection);
        // The returned list is whatever SortAndAssignRanks produces from the predictions, paired
        // with false because the race was not skipped.
        return (BacktestPredictionScoring.SortAndAssignRanks(
            predictions, modelInfo.TaskType, modelInfo.TargetType, modelInfo.ScoreDirection), false);
    }

    /// <summary>
    /// 出走取消等の異常区分により除外対象となる馬かどうか。
    /// </summary>
    public static bool IsHorseExcluded(SE horse)
    {
        // Decides by the Abnormal code alone, with no check on finishing position or any other
        // field.
        return JvLinkWrapper.Enums.AbnormalCodeExtensions.IsNonStarter(horse.Abnormal);
    }

    /// <summary>
    /// Logs the reason and returns an already-completed task holding an empty list; each caller
    /// pairs that list with true.
    /// </summary>
    private Task<List<BacktestPrediction>> SkipRaceAsync(string raceId, string reason)
    {
        Log.Debug("[BacktestPredictionService] レースをスキップ: RaceId={RaceId}, Reason={Reason}", raceId, reason);
        return Task.FromResult(new List<BacktestPrediction>());
    }
}
