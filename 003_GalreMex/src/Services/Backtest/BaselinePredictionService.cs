/*
 * Builds backtest predictions from one of three built-in reference generators instead of a trained
 * model. A run resolves the generator by ID and fetches races, either by filter and period or by
 * period alone. Then, on a worker thread, it loads each race's entries, O1 odds record and payout
 * data, converts the raw odds into per-horse dictionaries and hands them to the generator.
 * Per-race predictions are gathered by race ID together with processed, prediction and skipped
 * counts. Failures and cancellation come back as failure results rather than exceptions.
 */
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Baselines;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.ModelConfig.Models;
using Serilog;

namespace GalreMex.Services.Backtest;

/// <summary>
/// ベースライン（リファレンス予想器）による予測生成サービスの実装
/// </summary>
/// <remarks>
/// レース条件フィルタ（FilterConfig）に基づいてレースを取得し、
/// 各レースでO1オッズ・出走馬情報・複勝払戻を読み込んで、
/// ベースライン生成器によりバックテスト入力形式の予測を作成する。
/// </remarks>
public class BaselinePredictionService : IBaselinePredictionService
{
    private readonly IRaceDataService _raceDataService;
    private readonly IReadOnlyList<IBaselineGenerator> _generators;
    /// <summary>
    /// Lookup by generator Id; ToDictionary throws if two generators share an Id, so any added
    /// generator needs a distinct Id.
    /// </summary>
    private readonly Dictionary<string, IBaselineGenerator> _generatorById;

    /// <summary>
    /// BaselinePredictionServiceを初期化します
    /// </summary>
    /// <param name="raceDataService">レースデータサービス</param>
    public BaselinePredictionService(IRaceDataService raceDataService)
    {
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        // The generator instances are created once and shared by every call, so state set on them,
        // such as the random seed, carries over to later runs.
        _generators = new IBaselineGenerator[]
        {
            new Fav1WinBaselineGenerator(),
            new Fav3PlaceBaselineGenerator(),
            new RandomOddsBaselineGenerator()
        };
        _generatorById = _generators.ToDictionary(g => g.Id);
    }

    /// <inheritdoc/>
    public IReadOnlyList<BaselineInfo> GetAvailableBaselines()
    {
        // A new list of descriptors is built on each call from the fixed generator set, in
        // registration order.
        return _generators.Select(g => new BaselineInfo
        {
            Id = g.Id,
            DisplayName = g.DisplayName,
            Description = g.Description,
            RecommendedStrategyId = g.RecommendedStrategyId
        }).ToList();
    }

    /// <inheritdoc/>
    public async Task<BacktestPredictionResult> GenerateBaselinePredictionsAsync(
        string baselineId,
        FilterConfig? filter,
        DateTime? startDate,
        DateTime? endDate,
        int randomSeed,
        IProgress<BacktestPredictionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation failures return a failure result instead of throwing.
        if (string.IsNullOrEmpty(baselineId))
        {
            return BacktestPredictionResult.Failure("ベースラインIDが指定されていません");
        }

        if (!_generatorById.TryGetValue(baselineId, out var generator))
        {
            return BacktestPredictionResult.Failure($"不明なベースラインID: {baselineId}");
        }

        try
        {
            // フィルタに基づいてレースを取得
            // フィルタ未指定の場合は期間指定のみで全レースを取得
            IReadOnlyList<RA> races;
            if (filter != null)
            {
                Log.Information("フィルタを適用してレース取得: ベースライン={BaselineName}", generator.DisplayName);
                var raceResult = await _raceDataService.GetRacesByFilterAsync(filter, startDate, endDate);
                if (!raceResult.IsSuccess)
                {
                    return BacktestPredictionResult.Failure($"レースデータの取得に失敗しました: {raceResult.ErrorMessage}");
                }
                // A successful fetch with a null value is treated as no races.
                races = raceResult.Value ?? new List<RA>();
            }
            else
            {
                Log.Information("全レースを取得: ベースライン={BaselineName}, 期間={StartDate}～{EndDate}",
                    generator.DisplayName, startDate, endDate);
                var raceResult = await _raceDataService.GetRacesByDateRangeAsync(startDate, endDate);
                if (!raceResult.IsSuccess)
                {
                    return BacktestPredictionResult.Failure($"レースデータの取得に失敗しました: {raceResult.ErrorMessage}");
                }
                races = raceResult.Value ?? new List<RA>();
            }

            if (races.Count == 0)
            {
                Log.Information("指定期間内にレースが見つかりませんでした: {StartDate} - {EndDate}", startDate, endDate);
                // An empty race set is a success with all counts zero, not a failure.
                return BacktestPredictionResult.Success(
                    new Dictionary<string, List<BacktestPrediction>>(), 0, 0, 0, 0, 0);
            }

            Log.Information("ベースライン予測生成開始: {RaceCount}レース, ベースライン={BaselineName}",
                races.Count, generator.DisplayName);

            // ランダムベースラインはシードを反映してから生成する
            if (generator is RandomOddsBaselineGenerator randomGenerator)
            {
                // The seed is written to the shared instance before the loop, so each run uses the
                // caller's seed, and it stays set on that generator after the call.
                randomGenerator.Seed = randomSeed;
            }

            // 各レースの予測を生成
            var predictionsByRaceId = new Dictionary<string, List<BacktestPrediction>>();
            int processedCount = 0;
            int totalPredictions = 0;
            // skippedCount only counts races without usable O1 odds; races dropped for a missing
            // ID or missing entries are counted as processed but not as skipped.
            int skippedCount = 0;

            // 部分結果更新のためのインターバル（レース数の5%、最低10レース）
            int partialUpdateInterval = Math.Max(10, races.Count / 20);

            // The loop runs on a worker thread, and passing the token also stops the task if it is
            // cancelled before it starts. With 100 races the partial-update interval is
            // Math.Max(10, 5) = 10, and with 1000 races it is 50.
            await Task.Run(() =>
            {
                foreach (var race in races)
                {
                    // Throwing here ends the loop through the OperationCanceledException handler
                    // below, so a cancelled run returns a failure and drops the predictions
                    // gathered so far.
                    cancellationToken.ThrowIfCancellationRequested();

                    var raceId = race.Id;
                    if (string.IsNullOrEmpty(raceId))
                    {
                        Log.Warning("レースIDが空またはnullです。スキップします。");
                        // Every early exit still increments processedCount, keeping progress
                        // indexes and the partial-update spacing in step with the race list.
                        processedCount++;
                        continue;
                    }

                    // 部分結果を含めて進捗報告
                    bool includePartial = processedCount > 0 && processedCount % partialUpdateInterval == 0 && predictionsByRaceId.Count > 0;
                    // Progress is reported before the race's data is loaded, with a one-based
                    // index. A snapshot is attached only when processedCount is a positive
                    // multiple of the interval and some race already has predictions. The snapshot
                    // copies the dictionary, but the prediction lists inside it are the same
                    // objects.
                    progress?.Report(new BacktestPredictionProgress
                    {
                        CurrentRaceIndex = processedCount + 1,
                        TotalRaces = races.Count,
                        CurrentRaceId = raceId,
                        Message = $"ベースライン予測生成中: {raceId}",
                        PartialPredictions = includePartial ? new Dictionary<string, List<BacktestPrediction>>(predictionsByRaceId) : null
                    });

                    // 出走馬情報の取得
                    var horsesResult = _raceDataService.GetHorsesByRaceId(raceId);
                    if (!horsesResult.IsSuccess || horsesResult.Value == null || horsesResult.Value.Count == 0)
                    {
                        Log.Debug("出走馬情報の取得に失敗またはデータなし: {RaceId}", raceId);
                        processedCount++;
                        continue;
                    }

                    // Entries with a horse number of 0 or below, or flagged by IsHorseExcluded,
                    // are left out before generation.
                    var validHorses = horsesResult.Value
                        .Where(h => h.Umaban > 0 && !IsHorseExcluded(h))
                        .ToList();
                    if (validHorses.Count == 0)
                    {
                        Log.Debug("有効な出走馬がいません: {RaceId}", raceId);
                        processedCount++;
                        continue;
                    }

                    // O1オッズの取得（ベースライン予測の生成元）
                    var o1Result = _raceDataService.GetLatestO1Odds(raceId);
                    if (!o1Result.IsSuccess || o1Result.Value == null)
                    {
                        Log.Debug("O1オッズの取得に失敗またはデータなし: {RaceId}", raceId);
                        skippedCount++;
                        processedCount++;
                        continue;
                    }

                    var o1 = o1Result.Value;

                    // 払戻データ（複勝）の取得
                    var payoutResult = _raceDataService.GetPayoutByRaceId(raceId);
                    // If payout data is missing or fails to load, the dictionary stays empty and
                    // the generator still runs; a repeated horse number keeps the last amount
                    // parsed.
                    var payoutFukusyo = new Dictionary<int, int>();
                    if (payoutResult.IsSuccess && payoutResult.Value != null)
                    {
                        foreach (var bet in PayoutParser.ParseFukusyo(payoutResult.Value.PayoutFukusyo))
                        {
                            if (bet.IsValid && int.TryParse(bet.Kumiban, out var umaban))
                            {
                                payoutFukusyo[umaban] = bet.Amount;
                            }
                        }
                    }

                    // オッズ辞書を作成
                    var tanshoOdds = new Dictionary<int, decimal>();
                    var fukushoMinOdds = new Dictionary<int, decimal>();
                    var fukushoMaxOdds = new Dictionary<int, decimal>();
                    // Horse numbers run from 1 to TorokuTosu inclusive, and a horse whose raw odds
                    // fail IsValidOdds is left out of that dictionary rather than stored as zero.
                    // Raw values are divided by 10, so 35 becomes 3.5.
                    for (int i = 1; i <= o1.TorokuTosu; i++)
                    {
                        var tanRaw = o1.GetTanshoOddsRaw(i);
                        if (IsValidOdds(tanRaw))
                        {
                            tanshoOdds[i] = tanRaw!.Value / 10.0m;
                        }

                        var fukuMinRaw = o1.GetFukushoMinOddsRaw(i);
                        var fukuMaxRaw = o1.GetFukushoMaxOddsRaw(i);
                        if (IsValidOdds(fukuMinRaw))
                        {
                            fukushoMinOdds[i] = fukuMinRaw!.Value / 10.0m;
                        }
                        if (IsValidOdds(fukuMaxRaw))
                        {
                            fukushoMaxOdds[i] = fukuMaxRaw!.Value / 10.0m;
                        }
                    }

                    // ベースライン予測を生成
                    var predictions = generator.GeneratePredictions(
                        raceId, validHorses, o1, tanshoOdds, fukushoMinOdds, fukushoMaxOdds, payoutFukusyo);

                    // Races whose generator returns no predictions are not added and do not count
                    // toward totalPredictions.
                    if (predictions.Count > 0)
                    {
                        predictionsByRaceId[raceId] = predictions;
                        totalPredictions += predictions.Count;
                    }

                    processedCount++;
                }
            }, cancellationToken);

            Log.Information("ベースライン予測生成完了: {ProcessedCount}レース, {TotalPredictions}予測, {SkippedCount}スキップ",
                processedCount, totalPredictions, skippedCount);

            // The odds-check counts are always zero for baseline runs.
            return BacktestPredictionResult.Success(
                predictionsByRaceId,
                processedCount,
                totalPredictions,
                skippedCount,
                oddsCheckedRaceCount: 0,
                oddsMissingRaceCount: 0);
        }
        catch (OperationCanceledException)
        {
            Log.Information("ベースライン予測生成がキャンセルされました");
            return BacktestPredictionResult.Failure("ベースライン予測生成がキャンセルされました");
        }
        catch (Exception ex)
        {
            // Any other exception also becomes a failure result carrying the exception message.
            Log.Error(ex, "ベースライン予測生成中にエラーが発生しました");
            return BacktestPredictionResult.Failure($"予測生成中にエラーが発生しました: {ex.Message}");
        }
    }

    /// <summary>
    /// オッズ値が有効かどうかを判定します
    /// </summary>
    private static bool IsValidOdds(int? raw)
    {
        // Null, zero and negative raw values are rejected, as are values at or above the upper
        // bound here.
        return raw.HasValue && raw.Value > 0 && raw.Value < 2147483643;
    }

    /// <summary>
    /// 出走馬が除外対象かどうかを判定します
    /// </summary>
    private static bool IsHorseExcluded(SE horse)
    {
        return horse.Abnormal.IsNonStarter();
    }
}
