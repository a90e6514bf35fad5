/*
 * Measures how much each raw feature contributes to a betting strategy's return rate. Races, the
 * model and imported features are loaded once, and per-horse feature, finish and odds snapshots
 * are built on the thread pool. ReturnContributionRunner then receives every horse's feature rows,
 * the column list, a fixed seed and an Evaluate closure. That closure re-runs transform,
 * inference, scoring and backtest over all snapshots and returns the return rate. Because the
 * feature rows are the same dictionary instances the snapshots hold, Evaluate always reads their
 * current values. Every outcome, including bad input, cancellation and exceptions, is returned as
 * a ReturnContributionResult rather than thrown.
 */
using System.Collections.Concurrent;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference;
using GalreMex.Services.Training.Models;
using Serilog;

namespace GalreMex.Services.Backtest.ReturnContribution;

/// <summary>
/// Stateless between calls. All per-run data lives in locals of ComputeAsync, so concurrent calls
/// share only the injected services.
/// </summary>
public sealed class ReturnContributionService : IReturnContributionService
{
    /// <summary>置換の再現性確保のための固定シード</summary>
    private const int ShuffleSeed = 42;

    private readonly IRaceDataService _raceDataService;
    private readonly IModelInferenceService _inferenceService;
    private readonly IInferenceFeatureExtractor _featureExtractor;
    private readonly IInferenceTransformService _transformService;
    private readonly IBacktestService _backtestService;
    /// <summary>
    /// Optional; may stay null and is handed to the imported-feature preloader as is.
    /// </summary>
    private readonly IImportedFeatureStore? _importedFeatureStore;

    public ReturnContributionService(
        IRaceDataService raceDataService,
        IModelInferenceService inferenceService,
        IInferenceFeatureExtractor featureExtractor,
        IInferenceTransformService transformService,
        IBacktestService backtestService,
        IImportedFeatureStore? importedFeatureStore = null)
    {
        // Required collaborators fail fast at construction so ComputeAsync never has to check
        // them.
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _inferenceService = inferenceService ?? throw new ArgumentNullException(nameof(inferenceService));
        _featureExtractor = featureExtractor ?? throw new ArgumentNullException(nameof(featureExtractor));
        _transformService = transformService ?? throw new ArgumentNullException(nameof(transformService));
        _backtestService = backtestService ?? throw new ArgumentNullException(nameof(backtestService));
        _importedFeatureStore = importedFeatureStore;
    }

    public async Task<ReturnContributionResult> ComputeAsync(
        SavedModelInfo modelInfo,
        BacktestConfig config,
        IBettingStrategy strategy,
        int permutationCount = 1,
        IProgress<ReturnContributionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Input problems become Failure results with a message instead of exceptions.
        if (modelInfo is null)
            return ReturnContributionResult.Failure("モデル情報がnullです");
        if (config is null)
            return ReturnContributionResult.Failure("バックテスト設定がnullです");
        if (strategy is null)
            return ReturnContributionResult.Failure("馬券購入戦略が指定されていません");
        if (modelInfo.TrainingFilter is null)
            return ReturnContributionResult.Failure("モデルにTrainingFilterが設定されていません");
        if (modelInfo.TransformationStats is null)
            return ReturnContributionResult.Failure("モデルにTransformationStatsが設定されていません");
        // permutationCount is passed to the runner and recorded in the result info. Values below 1
        // are rejected here.
        if (permutationCount < 1)
            return ReturnContributionResult.Failure("permutationCount は 1 以上である必要があります");

        // Cancellation and any other exception from the steps below end in one of the two catch
        // blocks, which also produce Failure results.
        try
        {
            // レースとモデルを一度だけ取得する(置換ごとに再計算しない)
            var racesResult = await _raceDataService.GetRacesByFilterAsync(
                modelInfo.TrainingFilter,
                config.StartDate,
                config.EndDate);
            // A failed race query is reported with the service's own error message appended.
            if (!racesResult.IsSuccess)
                return ReturnContributionResult.Failure("レースデータの取得に失敗しました: " + racesResult.ErrorMessage);

            var races = racesResult.Value;
            if (races is null || races.Count == 0)
                return ReturnContributionResult.Failure("指定期間内に対象レースがありません");

            // The model is loaded once here, and that instance is reused by every Evaluate call.
            var modelResult = await _inferenceService.LoadModelAsync(modelInfo);
            if (!modelResult.IsSuccess)
                return ReturnContributionResult.Failure("モデルのロードに失敗しました: " + modelResult.ErrorMessage);

            var loadedModel = modelResult.Value;
            // The keys of the transformation stats define the raw feature columns. The same list
            // drives extraction and is given to the runner.
            var rawFeatureColumns = modelInfo.TransformationStats.ColumnStats.Keys.ToList();

            // 取込み特徴量を対象レース分だけ事前ロードする
            var importedLookup = await Task.Run(
                () => ImportedFeatureLookupPreloader.PreloadAsync(modelInfo, races, _importedFeatureStore),
                cancellationToken);

            // スナップショット構築は別スレッドで実行する
            var built = await Task.Run(
                () => GatherSnapshotsAsync(
                    modelInfo, races, rawFeatureColumns, importedLookup, cancellationToken),
                cancellationToken);

            // Empty when every race was skipped for missing horses, incomplete features or no
            // matched horses.
            if (built.Count == 0)
                return ReturnContributionResult.Failure("特徴量を抽出できるレースがありませんでした (全レース欠損またはオッズ欠落)");

            // 重要度算出用の入力: 全レースの特徴量行
            var featureRows = built
                .SelectMany(s => s.Horses.Select(h => h.Features))
                .ToList();

            var taskType = modelInfo.TaskType;
            var stats = modelInfo.TransformationStats;

            // 評価関数: 各レースの現在の特徴量行から予測 → 戦略適用 → バックテスト → 回収率 を返す。
            async Task<double> Evaluate(CancellationToken ct)
            {
                // Keyed by race ID. Races whose inference fails or that yield no ranked
                // predictions are left out.
                var racePredictions = new Dictionary<string, List<BacktestPrediction>>();

                foreach (var snapshot in built)
                {
                    // Checked once per race so a long evaluation stops promptly when cancelled.
                    ct.ThrowIfCancellationRequested();
                    var lookupRows = snapshot.Horses.Select(h => h.Features).ToList();

                    var umabanArray = snapshot.Horses.Select(h => h.Umaban).ToArray();
                    var transformed = _transformService.TransformBatch(lookupRows, stats);
                    // Horse numbers are passed alongside the rows so each returned score can be
                    // matched back to its horse.
                    var inference = _inferenceService.RunInference(loadedModel, transformed, umabanArray);
                    // A race with failed inference is skipped silently for this evaluation only,
                    // so different evaluations may cover different race sets.
                    if (!inference.IsSuccess)
                        continue;

                    var list = new List<BacktestPrediction>();
                    foreach (var score in inference.Scores)
                    {
                        // Scores for horse numbers not in the snapshot are dropped.
                        var horse = snapshot.Horses.FirstOrDefault(h => h.Umaban == score.Umaban);
                        if (horse is null)
                            continue;

                        // Odds, finish and payout come from the snapshot, so every evaluation bets
                        // against the same market data and results.
                        list.Add(new BacktestPrediction
                        {
                            RaceId = snapshot.RaceId,
                            Umaban = score.Umaban,
                            Score = score.Score,
                            Probability = 0,
                            ActualRank = horse.ActualRank,
                            FinalOdds = horse.FinalOdds,
                            FinalPlaceOddsMin = horse.FinalPlaceOddsMin,
                            FinalPlaceOddsMax = horse.FinalPlaceOddsMax,
                            ActualPlacePayout = horse.ActualPlacePayout
                        });
                    }

                    // Probability starts at 0 here. The task type, raw scores, target type and
                    // score direction are all handed to BacktestPredictionScoring before ranking.
                    BacktestPredictionScoring.NormalizeProbabilities(
                        list, taskType, inference.Scores,
                        modelInfo.TargetType, modelInfo.ScoreDirection);
                    var sorted = BacktestPredictionScoring.SortAndAssignRanks(
                        list, taskType, modelInfo.TargetType, modelInfo.ScoreDirection);

                    if (sorted.Count > 0)
                        racePredictions[snapshot.RaceId] = sorted;
                }

                // The same config and strategy are used every time, so evaluations differ only in
                // the feature values read.
                var backtestResult = await _backtestService.RunBacktestAsync(
                    config, racePredictions, strategy, null, ct);

                // For example, 10,000 invested and 8,500 returned gives 0.85. If nothing was bet,
                // the result is 0 rather than a division by zero.
                return backtestResult.TotalInvestment > 0
                    ? (double)backtestResult.TotalReturn / (double)backtestResult.TotalInvestment
                    : 0d;
            }

            var runner = new ReturnContributionRunner();
            // If the token is already cancelled, Task.Run throws OperationCanceledException, which
            // the first catch turns into a cancellation result.
            var runResult = await Task.Run(
                () => runner.RunAsync(
                    featureRows, rawFeatureColumns, Evaluate,
                    permutationCount, ShuffleSeed, progress, cancellationToken),
                cancellationToken);

            // RaceCount counts the snapshots built, not the races fetched, so skipped races are
            // excluded.
            var info = new ReturnContributionInfo
            {
                StrategyId = config.StrategyId,
                StrategyDisplayName = strategy.DisplayName,
                StartDate = config.StartDate,
                EndDate = config.EndDate,
                UnitBet = config.UnitBet,
                PermutationCount = permutationCount,
                BaselineReturnRate = runResult.BaselineReturnRate,
                RaceCount = built.Count,
                MeasuredAt = DateTime.Now
            };

            Log.Information(
                "回収率寄与算出完了: モデル={ModelName}, レース={RaceCount}, 特徴量={FeatureCount}, baseline={Baseline:P2}",
                modelInfo.Name, built.Count, rawFeatureColumns.Count, runResult.BaselineReturnRate);

            return ReturnContributionResult.Success(runResult.Contributions, info);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at Information level rather than as an error.
            Log.Information("回収率寄与算出がキャンセルされました: モデル={ModelName}", modelInfo.Name);
            return ReturnContributionResult.Failure("回収率寄与の算出がキャンセルされました");
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its stack, and its message is returned to the
            // caller.
            Log.Error(ex, "回収率寄与算出中にエラーが発生しました: モデル={ModelName}", modelInfo.Name);
            return ReturnContributionResult.Failure("回収率寄与の算出中にエラーが発生しました: " + ex.Message);
        }
    }

    /// <summary>特徴量・着順・オッズスナップショットを構築する。重い処理なのでスレッドプールで実行する。</summary>
    private async Task<List<RaceSnapshot>> GatherSnapshotsAsync(
        SavedModelInfo modelInfo,
        IReadOnlyList<RA> races,
        IReadOnlyList<string> rawFeatureColumns,
        ImportedFeatureLookup importedLookup,
        CancellationToken cancellationToken)
    {
        var snapshots = new List<RaceSnapshot>();
        foreach (var race in races)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var raceId = race.Id;
            // Races without an ID are skipped before any data access.
            if (string.IsNullOrEmpty(raceId))
                continue;

            // 1コールで馬全部を取得（N+1回避）
            var horsesResult = _raceDataService.GetHorsesByRaceId(raceId);
            // A failed horse query and an empty horse list are treated the same: the race is
            // skipped.
            if (!horsesResult.IsSuccess || horsesResult.Value is null || horsesResult.Value.Count == 0)
                continue;

            var allHorses = horsesResult.Value;

            // モデルが馬体重を使用する場合のみ取得（それ以外は取得しない）
            WH? horseWeights = null;
            // A failed weight query leaves horseWeights null, and extraction still runs without
            // it.
            if (modelInfo.RequiresHorseWeight)
            {
                var weightResult = _raceDataService.GetHorseWeightsByRaceId(raceId);
                if (weightResult.IsSuccess)
                    horseWeights = weightResult.Value;
            }

            // 除外対象の馬を除き、特徴量を抽出
            var validHorses = allHorses
                .Where(h => h.Umaban > 0 && !BacktestPredictionService.IsHorseExcluded(h))
                .ToList();
            if (validHorses.Count == 0)
                continue;

            var extraction = await _featureExtractor.ExtractFeaturesForRaceAsync(
                race,
                validHorses,
                horseWeights,
                rawFeatureColumns,
                null,
                modelInfo.DerivedFeatures,
                modelInfo.ImportedFeatures,
                importedLookup);

            // 欠損があるレースは対象外とする
            if (!extraction.IsComplete)
            {
                // One missing feature in any horse drops the whole race, so every evaluated race
                // has full rows.
                continue;
            }

            // バッチ取得（N+1回避）: 確定複勝払戻 / 最終単勝・複勝オッズ
            var payoutResult = _raceDataService.GetPayoutByRaceId(raceId);
            // Without payout data, every horse gets a place payout of 0 instead of the race being
            // skipped.
            var actualPlacePayouts = payoutResult.IsSuccess && payoutResult.Value is not null
                ? BacktestOddsCollector.CollectPlacePayouts(payoutResult.Value.PayoutFukusyo)
                : new Dictionary<int, int>();

            var raceOddsResult = _raceDataService.GetLatestO1Odds(raceId);
            var winOdds = new Dictionary<int, decimal>();
            var placeOddsMin = new Dictionary<int, decimal>();
            var placeOddsMax = new Dictionary<int, decimal>();
            // Without O1 odds, all three odds maps stay empty and each horse gets odds of 0.
            if (raceOddsResult.IsSuccess && raceOddsResult.Value is not null)
            {
                (winOdds, placeOddsMin, placeOddsMax) =
                    BacktestOddsCollector.CollectOdds(raceOddsResult.Value);
            }

            var snapshot = new RaceSnapshot { RaceId = raceId };
            foreach (var horseResult in extraction.HorseResults)
            {
                var umaban = horseResult.Umaban;
                // Extraction results are matched back by horse number to read the confirmed finish
                // (KakuteiJyuni). Unmatched results are dropped.
                var horse = allHorses.FirstOrDefault(h => h.Umaban == umaban);
                if (horse is null)
                    continue;

                snapshot.Horses.Add(new HorseSnapshot
                {
                    Umaban = umaban,
                    Features = horseResult.Features,
                    ActualRank = horse.KakuteiJyuni,
                    FinalOdds = winOdds.TryGetValue(umaban, out var w) ? w : 0,
                    FinalPlaceOddsMin = placeOddsMin.TryGetValue(umaban, out var pmin) ? pmin : 0,
                    FinalPlaceOddsMax = placeOddsMax.TryGetValue(umaban, out var pmax) ? pmax : 0,
                    ActualPlacePayout = actualPlacePayouts.TryGetValue(umaban, out var pay) ? pay : 0
                });
            }

            // Races whose extraction matched no horse are not added.
            if (snapshot.Horses.Count > 0)
                snapshots.Add(snapshot);
        }

        return snapshots;
    }

    /// <summary>1レース分のスナップショット</summary>
    private sealed class RaceSnapshot
    {
        public string RaceId { get; init; } = string.Empty;
        public List<HorseSnapshot> Horses { get; } = new();
    }

    /// <summary>1頭分のスナップショット</summary>
    private sealed class HorseSnapshot
    {
        public int Umaban { get; init; }
        /// <summary>
        /// Shared by reference with the featureRows list built in ComputeAsync.
        /// </summary>
        public Dictionary<string, object> Features { get; init; } = new();
        public int ActualRank { get; init; }
        public decimal FinalOdds { get; init; }
        public decimal FinalPlaceOddsMin { get; init; }
        public decimal FinalPlaceOddsMax { get; init; }
        public int ActualPlacePayout { get; init; }
    }
}
