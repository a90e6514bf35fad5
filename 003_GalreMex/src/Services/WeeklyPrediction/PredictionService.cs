/*
 * Turns a saved model plus one race's entry records into a ranked list of horse predictions. It
 * checks inputs and scratch information, gathers win odds, drops horses without a horse number or
 * listed as scratched in the database, and loads the model. It then extracts and transforms
 * features with the model's statistics, runs one batch inference, and normalizes and ranks the
 * scores. Nearly every failure is returned as a PredictionResult with IsSuccess false rather than
 * thrown. The batch path preloads the imported-feature lookup once, then sends each race in turn
 * through the same private overload and collects the results.
 */
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;
using JvLinkWrapper.Core.Data;
using GalreMex.Infrastructure;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Prediction;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using Serilog;

namespace GalreMex.Services.WeeklyPrediction;

/// <summary>
/// モデルを使用した予測サービス
/// </summary>
public class PredictionService : IPredictionService
{
    private readonly IRaceDataService _raceDataService;
    private readonly IRaceDbQuery _dbQuery;
    private readonly IInferenceFeatureExtractor _featureExtractor;
    private readonly IInferenceTransformService _transformService;
    private readonly IModelInferenceService _inferenceService;
    /// <summary>
    /// Optional store; it may be null and is used only when the batch path preloads imported
    /// features.
    /// </summary>
    private readonly IImportedFeatureStore? _importedFeatureStore;

    /// <summary>
    /// Every dependency except the imported feature store is required; a null one throws
    /// ArgumentNullException here, so later code never null-checks the fields.
    /// </summary>
    public PredictionService(
        IRaceDataService raceDataService,
        IRaceDbQuery dbQuery,
        IInferenceFeatureExtractor featureExtractor,
        IInferenceTransformService transformService,
        IModelInferenceService inferenceService,
        IImportedFeatureStore? importedFeatureStore = null)
    {
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _dbQuery = dbQuery ?? throw new ArgumentNullException(nameof(dbQuery));
        _featureExtractor = featureExtractor ?? throw new ArgumentNullException(nameof(featureExtractor));
        _transformService = transformService ?? throw new ArgumentNullException(nameof(transformService));
        _inferenceService = inferenceService ?? throw new ArgumentNullException(nameof(inferenceService));
        _importedFeatureStore = importedFeatureStore;
    }

    /// <summary>
    /// レース予測結果を生成
    /// </summary>
    public Task<PredictionResult> GeneratePredictionAsync(
        SavedModelInfo model,
        RA race,
        IReadOnlyList<SE> horses,
        RaceChanges raceChanges,
        CancellationToken cancellationToken = default)
        => GeneratePredictionAsync(model, race, horses, raceChanges, null, cancellationToken);

    /// <summary>
    /// Shared core for both entry points: the public single-race overload passes a null lookup,
    /// while the batch path passes the lookup it preloaded. Checks run in a fixed order, and the
    /// first one that fails returns its error result.
    /// </summary>
    private async Task<PredictionResult> GeneratePredictionAsync(
        SavedModelInfo model,
        RA race,
        IReadOnlyList<SE> horses,
        RaceChanges raceChanges,
        ImportedFeatureLookup? importedLookup,
        CancellationToken cancellationToken = default)
    {
        // raceChanges is dereferenced here, outside the try, so callers must pass a non-null
        // value; race and horses are logged null-safely because they are only checked below.
        Log.Information(
            "[PredictionService] GeneratePredictionAsync開始: RaceId={RaceId}, HorseCount={HorseCount}, HasChanges={HasChanges}",
            race?.Id,
            horses?.Count ?? 0,
            raceChanges.HasChanges);

        if (model == null)
        {
            Log.Warning("[PredictionService] モデルがnull");
            // The race is still passed so the error result keeps the race's identifying fields
            // when the race itself is present.
            return CreateErrorResult(race, "モデルが指定されていません");
        }

        if (race == null)
        {
            Log.Warning("[PredictionService] レースがnull");
            return CreateErrorResult(null, "レースが指定されていません");
        }

        if (horses == null || horses.Count == 0)
        {
            Log.Warning("[PredictionService] 出走馬がない");
            return CreateErrorResult(race, "出走馬情報がありません");
        }

        try
        {
            // A cancellation thrown here or further down is caught at the end of this method and
            // becomes a cancelled error result.
            cancellationToken.ThrowIfCancellationRequested();
            // Prediction is refused before any odds or database work when the changes object
            // reports that scratch information is unavailable.
            if (!raceChanges.IsScratchInfoAvailable)
            {
                return CreateErrorResult(race, "出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。");
            }

            // 単勝オッズを取得（O1データから）
            Log.Debug("[PredictionService] オッズ取得中...");
            // Odds failures do not stop prediction: GetWinOddsAsync logs any exception and returns
            // an empty dictionary, and BuildPredictions then marks each horse's odds as "---".
            var winOdds = await GetWinOddsAsync(race.Id);
            Log.Debug("[PredictionService] オッズ取得完了: {Count}頭", winOdds.Count);

            // Entries with a horse number of 0 or less have no confirmed number and are left out
            // of every later step, including the scratched-horse display.
            var horsesWithUmaban = horses.Where(h => h.Umaban > 0).ToList();
            if (horsesWithUmaban.Count == 0)
            {
                Log.Warning("[PredictionService] 馬番が確定していないため予測できません: RaceId={RaceId}", race.Id);
                return CreateErrorResult(race, "馬番が確定していません。蓄積系データを同期してください。");
            }

            // A registered count of 0 skips this check. Example: TorokuTosu 16 with only 14
            // numbered entries fails with "16頭中14頭" in the detailed message, while the third
            // argument supplies a shorter failure summary.
            if (race.TorokuTosu > 0 && horsesWithUmaban.Count < race.TorokuTosu)
            {
                Log.Warning(
                    "[PredictionService] 出走馬情報が不完全なため予測できません: RaceId={RaceId}, 登録={TorokuTosu}頭, 馬番あり={WithUmaban}頭",
                    race.Id,
                    race.TorokuTosu,
                    horsesWithUmaban.Count);
                return CreateErrorResult(
                    race,
                    $"出走馬情報が不完全です（{race.TorokuTosu}頭中{horsesWithUmaban.Count}頭のみ取得済み）。しばらく待つか蓄積系データを同期してください。",
                    "出走馬情報が不完全です。しばらく待つか蓄積系データを同期してください。");
            }

            // 取消馬・競走除外馬を確認するためデータベースからAVを直接取得
            var scratchedUmabansResult = await GetScratchedHorsesFromDbAsync(race.Id, cancellationToken);
            // A failed scratch lookup stops prediction with the same message as the
            // unavailable-info case above.
            if (scratchedUmabansResult.IsFailure)
            {
                return CreateErrorResult(race, "出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。");
            }
            // On success GetScratchedHorsesFromDbAsync always supplies a constructed set, so the
            // null-forgiving access holds. Example: numbers 1–12 with {3, 7} scratched leaves 10
            // running horses.
            var scratchedUmabans = scratchedUmabansResult.Value!;
            var runningHorses = horsesWithUmaban.Where(h => !scratchedUmabans.Contains(h.Umaban)).ToList();
            if (scratchedUmabans.Count > 0)
            {
                Log.Debug("[PredictionService] 取消馬を除外: {Count}頭（AV情報）, 馬番: {Umabans}",
                    scratchedUmabans.Count, string.Join(",", scratchedUmabans));
            }

            // Every numbered horse was in the scratched set.
            if (runningHorses.Count == 0)
            {
                Log.Warning("[PredictionService] 出走馬がいません（全馬取消）: RaceId={RaceId}", race.Id);
                return CreateErrorResult(race, "出走馬がいません（全馬取消の可能性があります）。");
            }

            // モデルの変換統計情報チェック
            if (model.TransformationStats == null)
            {
                // The transformation statistics are required because their column keys define the
                // feature list and their values drive the transform.
                Log.Warning("[PredictionService] モデルに変換統計情報がありません: {ModelName}", model.Name);
                return CreateErrorResult(race, "モデルに変換統計情報がありません。モデルを再学習してください。");
            }

            // 馬体重情報を取得（WHデータがあれば馬体重を含む特徴量が使われる）
            Log.Debug("[PredictionService] 馬体重情報取得中...");
            // Horse weight is optional: a failed lookup leaves horseWeight null, the extractor
            // receives null, and prediction continues.
            WH? horseWeight = null;
            var weightResult = _raceDataService.GetHorseWeightsByRaceId(race.Id);
            if (weightResult.IsSuccess)
            {
                horseWeight = weightResult.Value;
                Log.Debug("[PredictionService] 馬体重情報取得完了: {HasData}", horseWeight != null);
            }
            else
            {
                Log.Debug("[PredictionService] 馬体重情報なし（未発表の可能性）");
            }

            // LibTorchモデルをロード
            Log.Debug("[PredictionService] モデルロード中: {ModelName}", model.Name);
            // A load failure caused by an unavailable LibTorch runtime shows that exception's own
            // message to the user. Any other load failure gets a generic message, with the detail
            // written only to the log.
            var loadResult = await _inferenceService.LoadModelAsync(model);
            if (!loadResult.IsSuccess)
            {
                if (loadResult.Exception is LibtorchRuntimeUnavailableException runtimeException)
                {
                    return CreateErrorResult(race, runtimeException.Message);
                }

                Log.Warning("[PredictionService] モデルのロードに失敗: RaceId={RaceId}, {Error}", race.Id, loadResult.ErrorMessage);
                return CreateErrorResult(race, "モデルのロードに失敗しました。モデルを選び直すか再学習してください。");
            }

            // 特徴量を抽出
            var inputColumnNames = model.TransformationStats.ColumnStats.Keys.ToList();
            // Feature columns are the keys of the model's column statistics, and only the running
            // horses are passed to the extractor.
            Log.Debug("[PredictionService] 特徴量抽出中: {FeatureCount}カラム, 対象馬数: {HorseCount}, 変更情報あり: {HasChanges}",
                inputColumnNames.Count, runningHorses.Count, raceChanges.HasChanges);
            // Derived and imported feature definitions come from the model; importedLookup is null
            // on the single-race path.
            var extractionResult = await _featureExtractor.ExtractFeaturesForRaceAsync(race, runningHorses, horseWeight, inputColumnNames, raceChanges,
                model.DerivedFeatures, model.ImportedFeatures, importedLookup);

            // 欠損馬がいる場合はレース全体をスキップ
            if (!extractionResult.IsComplete)
            {
                // If any horse has missing columns, the whole race is skipped rather than
                // predicted partially. Each incomplete horse's missing columns are logged at debug
                // level.
                var skipReason = extractionResult.GetSkipReason();
                Log.Warning("[PredictionService] 欠損データあり、レース予測スキップ: {RaceId}, 理由: {Reason}", race.Id, skipReason);
                foreach (var incompleteHorse in extractionResult.IncompleteHorses)
                {
                    Log.Debug("[PredictionService] 欠損馬詳細: 馬番={Umaban}, 欠損カラム={MissingColumns}",
                        incompleteHorse.Umaban, string.Join(", ", incompleteHorse.MissingColumns));
                }
                return CreateErrorResult(
                    race,
                    skipReason,
                    "一部の馬のデータが未取得です。馬体重・オッズ更新または蓄積系データ同期を実行してください。");
            }

            // 特徴量をバッチ変換
            Log.Debug("[PredictionService] 特徴量変換中...");
            // Feature rows and the horse-number array are both taken from HorseResults in the same
            // order, so row i of the transformed batch pairs with umabanArray[i] during inference.
            var allFeatures = extractionResult.HorseResults.Select(r => r.Features).ToList();
            var transformedValues = _transformService.TransformBatch(allFeatures, model.TransformationStats);

            // 一括推論
            Log.Debug("[PredictionService] 推論実行中...");
            var umabanArray = extractionResult.HorseResults.Select(r => r.Umaban).ToArray();
            // loadResult.Value is non-null here because the load success was checked above.
            var inferenceResult = _inferenceService.RunInference(loadResult.Value!, transformedValues, umabanArray);

            if (!inferenceResult.IsSuccess)
            {
                Log.Warning("[PredictionService] 推論に失敗: RaceId={RaceId}, {Error}", race.Id, inferenceResult.ErrorMessage);
                return CreateErrorResult(race, "予測処理に失敗しました。詳細はログを確認してください。");
            }

            // バッチ結果から予測リストを作成
            var horsePredictions = BuildPredictions(runningHorses, inferenceResult, winOdds, model.TaskType, raceChanges, model.TargetType, model.ScoreDirection);
            // Next the result is built. HassoTime is read as an HHMM integer, so 1540 becomes
            // "15:40" and 0 leaves StartTime empty. A blank Hondai falls back to a label such as
            // "11R". A horse-weight fingerprint over the running horses, the weight data and the
            // input columns is stored only for models that require horse weight.
            Log.Information("[PredictionService] 予測結果作成完了: {HorseCount}頭の予測", horsePredictions.Count);

            // 結果を構築
            var result = new PredictionResult
            {
                RaceId = race.Id,
                RaceDate = race.RaceDate,
                JyoCd = race.JyoCd,
                CourseName = GetCourseName(race.JyoCd),
                RaceNum = race.RaceNum,
                RaceName = race.Hondai?.Trim() ?? $"{race.RaceNum}R",
                RaceConditionName = race.DisplayName,
                Distance = race.Kyori,
                TrackType = GetTrackTypeName(race.TrackCd),
                StartTime = race.HassoTime > 0 ? $"{race.HassoTime / 100:D2}:{race.HassoTime % 100:D2}" : string.Empty,
                Horses = horsePredictions,
                IsSuccess = true,
                ModelName = model.Name,
                PredictedAt = DateTime.Now,
                HorseWeightInputFingerprint = model.RequiresHorseWeight
                    ? HorseWeightInputFingerprint.Create(runningHorses, horseWeight, inputColumnNames)
                    : null,
                TaskType = model.TaskType,
                TargetType = model.TargetType,
                ScoreDirection = model.ScoreDirection,
            };

            // 変更情報を設定
            if (raceChanges != null && raceChanges.HasChanges)
            {
                // When a weather change exists, the going code is chosen by surface: the changed
                // track code is used if there is one, otherwise the original. Example: a track
                // code of "24" is dirt, so DirtBabaCd is used; "17" uses SibaBabaCd.
                result.HasRaceChanges = true;
                if (raceChanges.Weather != null)
                {
                    result.ChangedWeather = raceChanges.Weather.TenkoCd;
                    var trackCode = raceChanges.CourseChange?.TrackCd ?? race.TrackCd;
                    result.ChangedTrackCondition = IsDirtTrack(trackCode) ? raceChanges.Weather.DirtBabaCd : raceChanges.Weather.SibaBabaCd;
                }
                if (raceChanges.CourseChange != null)
                {
                    // The changed distance is stored as text; a value that does not parse leaves
                    // ChangedDistance unset, while the changed track code is copied as-is.
                    if (int.TryParse(raceChanges.CourseChange.Kyori, out var newDistance))
                    {
                        result.ChangedDistance = newDistance;
                    }
                    result.ChangedTrackType = raceChanges.CourseChange.TrackCd;
                }
            }

            // 取消馬の情報も結果に追加（予測結果には含めないが、UIに表示用）
            AddScratchedHorsesFromSet(horsePredictions, horsesWithUmaban, scratchedUmabans);

            // The preceding call appends scratched horses to horsePredictions after ranks were
            // assigned, so they carry PredictedRank 0 and come after the ranked horses.
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is turned into an error result rather than rethrown; the batch loop
            // re-checks the token itself so it can still stop.
            Log.Warning("[PredictionService] 予測がキャンセルされました");
            return CreateErrorResult(race, "予測がキャンセルされました");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PredictionService] 予測生成中にエラーが発生しました: {RaceId}", race?.Id);
            return CreateErrorResult(race, "予測処理に失敗しました。詳細はログを確認してください。");
        }
    }

    /// <summary>
    /// バッチ推論結果から馬ごとの予測リストを構築
    /// </summary>
    private List<HorsePrediction> BuildPredictions(
        IReadOnlyList<SE> horses,
        InferenceResult inferenceResult,
        Dictionary<int, decimal> winOdds,
        TaskType taskType,
        RaceChanges? raceChanges = null,
        TargetType? targetType = null,
        ScoreDirection? scoreDirection = null)
    {
        // Duplicate horse numbers among the running horses make ToDictionary throw
        // ArgumentException, which the caller's general catch turns into a failed result.
        var predictions = new List<HorsePrediction>();
        var horseDict = horses.ToDictionary(h => h.Umaban);

        foreach (var horseScore in inferenceResult.Scores)
        {
            // Scores for horse numbers that are not among the running horses are ignored.
            if (!horseDict.TryGetValue(horseScore.Umaban, out var se))
            {
                continue;
            }

            decimal? odds = null;
            var oddsStatus = "---";
            // A missing or non-positive odds value leaves Odds null with status "---"; a usable
            // value clears the status.
            if (winOdds.TryGetValue(horseScore.Umaban, out var o) && o > 0)
            {
                odds = o;
                oddsStatus = string.Empty;
            }

            // 騎手変更情報をチェック
            var hasJockeyChange = false;
            string? changedJockeyName = null;
            string? originalJockeyName = null;
            var jockeyName = se.KisyuRyakusyo?.Trim() ?? string.Empty;
            // A jockey change replaces the displayed jockey name. A missing new name becomes "未定",
            // and a missing previous name falls back to the jockey on the entry record.
            if (raceChanges?.JockeyChanges != null && raceChanges.JockeyChanges.TryGetValue(horseScore.Umaban, out var jc))
            {
                hasJockeyChange = true;
                changedJockeyName = jc.KishuName?.Trim() ?? "未定";
                originalJockeyName = jc.KishuNameBefore?.Trim() ?? jockeyName;
                jockeyName = changedJockeyName;
            }

            predictions.Add(new HorsePrediction
            {
                Umaban = horseScore.Umaban,
                Wakuban = se.Wakuban,
                HorseName = se.Bamei?.Trim() ?? string.Empty,
                JockeyName = jockeyName,
                Score = horseScore.Score,
                RawProbability = horseScore.Probability,
                Odds = odds,
                OddsStatus = oddsStatus,
                HasJockeyChange = hasJockeyChange,
                ChangedJockeyName = changedJockeyName,
                OriginalJockeyName = originalJockeyName,
            });
        }

        // Normalization runs over all predictions of the race together and returns a map keyed by
        // horse number; horses missing from the map keep their defaults.
        var normalizedMap = ModelProbabilityNormalizer.Normalize(
            predictions.Select(p => (p.Umaban, p.Score, p.RawProbability)),
            taskType,
            targetType: targetType,
            scoreDirection: scoreDirection);
        foreach (var prediction in predictions)
        {
            if (!normalizedMap.TryGetValue(prediction.Umaban, out var normalized))
            {
                continue;
            }

            prediction.NormalizedProbability = normalized;
            // For ranking models, RawProbability is overwritten with the normalized value, so the
            // two fields match for that task type.
            if (taskType == TaskType.Ranking)
            {
                prediction.RawProbability = normalized;
            }
        }

        // Classification models are ordered by normalized probability, highest first. Every other
        // task type is ordered by score through the normalizer, using the target type and score
        // direction.
        predictions = taskType is TaskType.BinaryClassification or TaskType.MulticlassClassification
            ? predictions.OrderByDescending(prediction => prediction.NormalizedProbability).ToList()
            : ModelProbabilityNormalizer.OrderByScore(
                predictions,
                prediction => prediction.Score,
                taskType,
                targetType: targetType,
                scoreDirection: scoreDirection).ToList();

        // Ranks follow the sorted order starting at 1: three horses get 1, 2 and 3.
        for (var i = 0; i < predictions.Count; i++)
        {
            predictions[i].PredictedRank = i + 1;
        }

        return predictions;
    }

    /// <summary>
    /// 複数レースの一括予測
    /// </summary>
    public async Task<BatchPredictionResult> GenerateBatchPredictionsAsync(
        SavedModelInfo model,
        IReadOnlyList<RA> races,
        Func<string, RaceChanges> raceChangesResolver,
        IProgress<PredictionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Argument problems are returned as failed batch results, not thrown.
        if (model == null)
        {
            return new BatchPredictionResult
            {
                IsSuccess = false,
                ErrorMessage = "モデルが指定されていません",
            };
        }

        if (races == null || races.Count == 0)
        {
            return new BatchPredictionResult
            {
                IsSuccess = false,
                ErrorMessage = "予測対象のレースがありません",
            };
        }

        // The loop lambda appends to results and advances processedCount, so the cancel and error
        // handlers can return whatever races finished before the interruption.
        var results = new List<PredictionResult>();
        var processedCount = 0;

        try
        {
            // Imported features for all races are preloaded once, off the calling thread, and
            // shared by every race in the loop.
            var importedLookup = await Task.Run(
                () => ImportedFeatureLookupPreloader.PreloadAsync(model, races, _importedFeatureStore),
                cancellationToken);

            // The whole loop runs on a thread-pool task, but races are still processed one at a
            // time, in list order.
            await Task.Run(async () =>
            {
                foreach (var race in races)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The progress index is 1-based: the first race reports CurrentRaceIndex 1 of
                    // TotalRaces.
                    progress?.Report(new PredictionProgress
                    {
                        CurrentRaceIndex = processedCount + 1,
                        TotalRaces = races.Count,
                        CurrentRaceName = race.Hondai?.Trim() ?? $"{race.RaceNum}R",
                        Message = $"予測中: {GetCourseName(race.JyoCd)} {race.RaceNum}R"
                    });

                    // 出走馬一覧を取得
                    var horsesResult = await GetRaceHorsesAsync(race.Id);
                    cancellationToken.ThrowIfCancellationRequested();
                    // A failed or empty entry fetch records an error result for that race and
                    // moves on instead of aborting the batch.
                    if (!horsesResult.IsSuccess || horsesResult.Value == null || horsesResult.Value.Count == 0)
                    {
                        results.Add(CreateErrorResult(race, "出走馬情報の取得に失敗しました"));
                        processedCount++;
                        continue;
                    }

                    // 変更情報を取得
                    var raceChanges = raceChangesResolver(race.Id);

                    // 予測を実行
                    var result = await GeneratePredictionAsync(
                        model,
                        race,
                        horsesResult.Value,
                        raceChanges,
                        importedLookup,
                        cancellationToken);
                    // Each race's result is added whether it succeeded or not.
                    results.Add(result);
                    processedCount++;
                    // The private overload converts cancellation into a result, so this re-check
                    // throws again to end the loop; the cancelled race's result has already been
                    // added.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }, cancellationToken);

            // IsSuccess only means the loop finished; individual races may still hold failed
            // results.
            return new BatchPredictionResult
            {
                IsSuccess = true,
                Results = results,
                ModelName = model.Name,
                PredictedAt = DateTime.Now
            };
        }
        catch (OperationCanceledException)
        {
            Log.Information("一括予測がキャンセルされました");
            // Races completed before cancellation are kept in Results.
            return new BatchPredictionResult
            {
                IsSuccess = false,
                ErrorMessage = "予測がキャンセルされました",
                Results = results
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "一括予測中にエラーが発生しました");
            return new BatchPredictionResult
            {
                IsSuccess = false,
                ErrorMessage = "予測処理に失敗しました。詳細はログを確認してください。",
                Results = results
            };
        }
    }

    /// <summary>
    /// 単勝オッズを取得
    /// </summary>
    public Dictionary<int, decimal> GetWinOdds(string raceId)
    {
        // Synchronous counterpart of GetWinOddsAsync: it blocks on the database query through
        // GetAwaiter().GetResult(). O1 odds are preferred, and entry records are used only when O1
        // yields nothing; any exception is logged at debug level and returns an empty dictionary.
        try
        {
            var winOdds = BuildWinOddsFromO1(raceId);
            if (winOdds.Count == 0)
            {
                var horses = _dbQuery.GetHorsesByRaceIdAsync(raceId).GetAwaiter().GetResult();
                winOdds = BuildWinOddsFromHorses(horses);
            }
            return winOdds;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "オッズ取得エラー: {RaceId}", raceId);
        }
        return new Dictionary<int, decimal>();
    }

    /// <summary>
    /// 単勝人気を取得
    /// </summary>
    public Dictionary<int, int> GetWinPopularity(string raceId)
    {
        // Keys are horse numbers from 1 to the O1 record's registered count; numbers without a
        // positive popularity are omitted, and errors leave the map empty or partly filled.
        var popularity = new Dictionary<int, int>();
        try
        {
            var oddsResult = _raceDataService.GetLatestO1Odds(raceId);
            if (oddsResult.IsSuccess && oddsResult.Value != null)
            {
                var o1 = oddsResult.Value;
                for (var i = 1; i <= o1.TorokuTosu; i++)
                {
                    var pop = o1.GetTanshoPopularity(i);
                    if (pop.HasValue && pop.Value > 0)
                    {
                        popularity[i] = pop.Value;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "人気取得エラー: {RaceId}", raceId);
        }
        return popularity;
    }

    /// <summary>
    /// 単勝オッズを取得（O1データから）- 内部用
    /// </summary>
    private async Task<Dictionary<int, decimal>> GetWinOddsAsync(string raceId)
    {
        // Same O1-then-entry-records fallback as GetWinOdds, but awaiting the database query.
        try
        {
            var winOdds = BuildWinOddsFromO1(raceId);
            if (winOdds.Count == 0)
            {
                var horses = await _dbQuery.GetHorsesByRaceIdAsync(raceId).ConfigureAwait(false);
                winOdds = BuildWinOddsFromHorses(horses);
            }
            return winOdds;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "オッズ取得エラー: {RaceId}", raceId);
        }
        return new Dictionary<int, decimal>();
    }

    /// <summary>
    /// A failed O1 fetch passes null to the builder instead of throwing.
    /// </summary>
    private Dictionary<int, decimal> BuildWinOddsFromO1(string raceId)
    {
        var oddsResult = _raceDataService.GetLatestO1Odds(raceId);
        return WinOddsBuilder.FromO1(oddsResult.IsSuccess ? oddsResult.Value : null);
    }

    internal static Dictionary<int, decimal> BuildWinOddsFromHorses(IReadOnlyList<SE> horses)
        => WinOddsBuilder.FromHorses(horses);

    /// <summary>
    /// 指定レースの出走馬一覧を取得
    /// </summary>
    private async Task<Result<IReadOnlyList<SE>>> GetRaceHorsesAsync(string raceId)
    {
        // Entries are returned sorted by horse number; a database exception becomes a Failure
        // result carrying the exception.
        try
        {
            var horses = await _dbQuery.GetHorsesByRaceIdAsync(raceId).ConfigureAwait(false);
            var result = horses.OrderBy(s => s.Umaban).ToList();
            return Result<IReadOnlyList<SE>>.Success(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "出走馬一覧の取得に失敗しました: {RaceId}", raceId);
            return Result<IReadOnlyList<SE>>.Failure("出走馬一覧の取得に失敗しました", ex);
        }
    }

    /// <summary>
    /// エラー結果を作成
    /// </summary>
    private static PredictionResult CreateErrorResult(RA? race, string errorMessage, string? failureSummary = null)
    {
        // Missing race fields default to an empty string or 0. FailureSummary falls back to
        // errorMessage when no usable summary is given.
        return new PredictionResult
        {
            RaceId = race?.Id ?? string.Empty,
            RaceDate = race?.RaceDate ?? 0,
            JyoCd = race?.JyoCd ?? string.Empty,
            CourseName = race != null ? GetCourseName(race.JyoCd) : string.Empty,
            RaceNum = race?.RaceNum ?? 0,
            RaceName = race?.Hondai?.Trim() ?? string.Empty,
            IsSuccess = false,
            ErrorMessage = errorMessage,
            FailureSummary = string.IsNullOrWhiteSpace(failureSummary) ? errorMessage : failureSummary,
            PredictedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Enum parsing is tried first; if it fails, the JV-data parser handles the code, including the
    /// one-digit to two-digit conversion noted below.
    /// </summary>
    private static string GetCourseName(string? jyoCd)
    {
        if (string.IsNullOrEmpty(jyoCd))
        {
            return string.Empty;
        }

        // RaceCourseCodeパーサーを使用（RaceId固有の2桁コードに対応）
        if (Enum.TryParse<RaceCourseCode>(jyoCd, out var code))
        {
            return code.GetName();
        }

        // Raceデータ用のパース（1桁→2桁変換も含む）
        return RaceCourseCodeExtensions.ParseFromJvData(jyoCd).GetName();
    }

    /// <summary>
    /// トラックコードから種別を判定
    /// </summary>
    private static string GetTrackTypeName(string? trackCd)
    {
        // Only the first two characters are read. Example: "17" gives 芝, "24" gives ダート, "52"
        // gives 障害, and "30" or a one-character code gives an empty string.
        if (string.IsNullOrEmpty(trackCd))
        {
            return string.Empty;
        }

        // 10-22: 芝
        // 23-29: ダート
        // 51-59: 障害
        if (trackCd.Length >= 2 && int.TryParse(trackCd.Substring(0, 2), out var code))
        {
            if (code >= 10 && code <= 22)
            {
                return "芝";
            }

            if (code >= 23 && code <= 29)
            {
                return "ダート";
            }

            if (code >= 51 && code <= 59)
            {
                return "障害";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the same 23–29 dirt range as GetTrackTypeName; a short, empty or non-numeric code is
    /// treated as not dirt.
    /// </summary>
    private static bool IsDirtTrack(string? trackCd)
    {
        if (string.IsNullOrEmpty(trackCd) || trackCd.Length < 2)
        {
            return false;
        }

        return int.TryParse(trackCd.Substring(0, 2), out var code) && code >= 23 && code <= 29;
    }

    /// <summary>
    /// 取消馬を予測結果に追加
    /// </summary>
    private void AddScratchedHorses(
        List<HorsePrediction> horsePredictions,
        IReadOnlyList<SE> allHorses,
        RaceChanges raceChanges)
    {
        if (raceChanges.ScratchedHorses == null || raceChanges.ScratchedHorses.Count == 0)
        {
            return;
        }

        foreach (var umaban in raceChanges.ScratchedHorses)
        {
            // SEデータから馬情報を取得
            var horse = allHorses.FirstOrDefault(h => h.Umaban == umaban);
            if (horse != null)
            {
                // 取消馬として記録（スコアは0、取消フラグをセット）
                if (!horsePredictions.Any(p => p.Umaban == umaban))
                {
                    horsePredictions.Add(new HorsePrediction
                    {
                        Umaban = umaban,
                        Wakuban = horse.Wakuban,
                        HorseName = horse.Bamei?.Trim() ?? string.Empty,
                        JockeyName = horse.KisyuRyakusyo?.Trim() ?? string.Empty,
                        Score = 0,
                        NormalizedProbability = 0,
                        PredictedRank = 0,
                        Odds = null,
                        OddsStatus = "取消",
                        IsScratched = true,
                    });
                }
            }
        }
    }

    /// <summary>
    /// データベースから取消馬・競走除外馬の馬番一覧を取得
    /// </summary>
    private async Task<Result<HashSet<int>>> GetScratchedHorsesFromDbAsync(string raceId, CancellationToken cancellationToken)
    {
        // Records with a horse number of 0 or less are ignored, and duplicates collapse in the
        // set.
        var result = new HashSet<int>();
        try
        {
            var avRecords = await _dbQuery.GetScratchesByRaceIdAsync(raceId, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var av in avRecords)
            {
                if (av.Umaban > 0)
                    result.Add(av.Umaban);
            }
            Log.Debug("[PredictionService] DBから取消馬を取得: {Count}頭", result.Count);
            return Result<HashSet<int>>.Success(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's cancel handler reports it, instead of
            // turning it into a lookup failure.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PredictionService] 取消馬情報の取得に失敗: {RaceId}", raceId);
            return Result<HashSet<int>>.Failure("出走取消・競走除外の情報を確認できませんでした。しばらく待ってから、もう一度お試しください。", ex);
        }
    }

    /// <summary>
    /// 取消馬を予測結果に追加（馬番セットから）
    /// </summary>
    private void AddScratchedHorsesFromSet(
        List<HorsePrediction> horsePredictions,
        IReadOnlyList<SE> allHorses,
        HashSet<int> scratchedUmabans)
    {
        // A null or empty set means there is nothing to append.
        if (scratchedUmabans == null || scratchedUmabans.Count == 0)
        {
            return;
        }

        foreach (var umaban in scratchedUmabans)
        {
            var horse = allHorses.FirstOrDefault(h => h.Umaban == umaban);
            // A scratched number with no matching entry in allHorses is skipped, and a number
            // already in the list is not added twice.
            if (horse != null && !horsePredictions.Any(p => p.Umaban == umaban))
            {
                horsePredictions.Add(new HorsePrediction
                {
                    Umaban = umaban,
                    Wakuban = horse.Wakuban,
                    HorseName = horse.Bamei?.Trim() ?? string.Empty,
                    JockeyName = horse.KisyuRyakusyo?.Trim() ?? string.Empty,
                    Score = 0,
                    NormalizedProbability = 0,
                    PredictedRank = 0,
                    Odds = null,
                    OddsStatus = "取消",
                    IsScratched = true,
                });
            }
        }
    }
}
