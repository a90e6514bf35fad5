/*
 * Scores a tuning trial by return rate. Rows of a prediction data view are grouped by race and
 * ranked within each race by descending score. The groups are then passed to the backtest service
 * with the fixed strategy, the unit bet and a fixed initial balance, and the backtest's ReturnRate
 * becomes the metric value, maximized as higher-is-better. Empty input, missing required columns
 * and any exception all yield 0.0, so a failed trial scores 0.0 instead of aborting tuning. The
 * column-name properties are read at extraction time and can be changed before each evaluation.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.Models;
using Serilog;

namespace GalreMex.Services.Training.Tuning.Metrics;

/// <summary>
/// 回収率メトリック
/// Backtest結果ベースで回収率を計算し、TPEの目的関数として使用
/// </summary>
public class ReturnRateMetric : ITuningMetric
{
    private readonly IBacktestService _backtestService;
    private readonly string _strategyId;
    /// <summary>
    /// Stake per bet handed to the backtest; it defaults to 100 and is not validated.
    /// </summary>
    private readonly decimal _unitBet;

    // 予測DataView想定スキーマ
    // - RaceId: ベット用のレースグループキー
    // - Umaban: 馬番
    // - Score: モデル生出力（任意）
    // - Probability: 確率（任意）。列が無い場合は Score で代用する
    // - ActualRank: 着順（1,2,3...）
    // - FinalOdds: 最終確定オッズ
    public string RaceIdColumnName { get; set; } = "RaceId";
    public string UmabanColumnName { get; set; } = "Umaban";
    public string ScoreColumnName { get; set; } = "Score";
    /// <summary>
    /// If this names a column the view lacks, each row's Score is used as its probability instead.
    /// </summary>
    public string ProbabilityColumnName { get; set; } = "Probability";
    public string ActualRankColumnName { get; set; } = "ActualRank";
    public string FinalOddsColumnName { get; set; } = "FinalOdds";

    public ReturnRateMetric(
        IBacktestService backtestService,
        string strategyId,
        decimal unitBet = 100m)
    {
        // Null dependencies are rejected here, while unitBet is accepted as given, including zero
        // or negative values.
        _backtestService = backtestService ?? throw new ArgumentNullException(nameof(backtestService));
        _strategyId = strategyId ?? throw new ArgumentNullException(nameof(strategyId));
        _unitBet = unitBet;
    }

    public string Name => "回収率";
    public bool IsHigherBetter => true;

    public async Task<double> EvaluateAsync(
        MLContext mlContext,
        IDataView predictions,
        string labelColumnName,
        CancellationToken cancellationToken = default)
    {
        // The catch below also covers OperationCanceledException, so cancellation returns 0.0
        // rather than propagating.
        try
        {
            // 予測データをBacktestPredictionに変換
            var raceGroups = ExtractPredictions(mlContext, predictions);

            // The result is empty either when the view has no rows or when RaceId or Umaban is
            // missing.
            if (raceGroups.Count == 0)
            {
                Log.Warning("[ReturnRateMetric] 予測データが空です");
                return 0.0;
            }

            var backtestConfig = new BacktestConfig();
            backtestConfig.StrategyId = _strategyId;
            backtestConfig.UnitBet = _unitBet;
            // Every trial's backtest starts from the same balance, so return rates are comparable
            // across trials.
            backtestConfig.InitialBalance = 10_000m; // 固定初期資金（目的関数の安定化のため）

            // Backtest実行
            var result = await _backtestService.RunBacktestAsync(
                backtestConfig,
                raceGroups,
                progress: null,
                cancellationToken);

            Log.Debug("[ReturnRateMetric] 回収率: {ReturnRate:F4}, 総レース数: {TotalRaces}, 的中率: {HitRate:F4}",
                result.ReturnRate, result.TotalRaces, result.HitRate);

            // 回収率を返す（例: 1.20 = 120% → 1.20として返す、TPEは「高いほど良い」として最大化）
            return result.ReturnRate;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[ReturnRateMetric] 回収率計算中にエラーが発生しました");
            return 0.0;
        }
    }

    /// <summary>
    /// 予測データをレースごとのグループに変換
    /// </summary>
    private Dictionary<string, List<BacktestPrediction>> ExtractPredictions(
        MLContext mlContext,
        IDataView predictions)
    {
        var result = new Dictionary<string, List<BacktestPrediction>>();
        var schema = predictions.Schema;

        // スキーマ情報をログ出力
        var columns = schema.Select(c => c.Name).ToList();
        Log.Debug("[ReturnRateMetric] DataViewスキーマ: {Columns}", string.Join(", ", columns));

        // カラムの存在確認
        var hasRaceId = schema.GetColumnOrNull(RaceIdColumnName) != null;
        var hasUmaban = schema.GetColumnOrNull(UmabanColumnName) != null;
        var hasScore = schema.GetColumnOrNull(ScoreColumnName) != null;
        var hasProb = schema.GetColumnOrNull(ProbabilityColumnName) != null;
        var hasActualRank = schema.GetColumnOrNull(ActualRankColumnName) != null;
        var hasFinalOdds = schema.GetColumnOrNull(FinalOddsColumnName) != null;

        // Only RaceId and Umaban are required; Score, ActualRank and FinalOdds default to 0 when
        // absent, and Probability falls back to Score.
        if (!hasRaceId || !hasUmaban)
        {
            Log.Warning("[ReturnRateMetric] 必須カラムが見つかりません - RaceId: {HasRaceId}, Umaban: {HasUmaban}",
                hasRaceId, hasUmaban);
            return result;
        }

        // 各行を読み取り
        using (var cursor = predictions.GetRowCursor(schema))
        {
            // Getter types must match the column types (text RaceId, int Umaban and ActualRank,
            // float Score, Probability and FinalOdds). A mismatch makes GetGetter throw, which
            // EvaluateAsync turns into 0.0.
            var raceIdGetter = cursor.GetGetter<ReadOnlyMemory<char>>(schema[RaceIdColumnName]);
            var umabanGetter = cursor.GetGetter<int>(schema[UmabanColumnName]);
            var scoreGetter = hasScore ? cursor.GetGetter<float>(schema[ScoreColumnName]) : null;
            var probGetter = hasProb ? cursor.GetGetter<float>(schema[ProbabilityColumnName]) : null;
            var actualRankGetter = hasActualRank ? cursor.GetGetter<int>(schema[ActualRankColumnName]) : null;
            var finalOddsGetter = hasFinalOdds ? cursor.GetGetter<float>(schema[FinalOddsColumnName]) : null;

            while (cursor.MoveNext())
            {
                ReadOnlyMemory<char> raceIdMem = default;
                raceIdGetter(ref raceIdMem);
                // The text is copied into a string to serve as the dictionary key, so rows with
                // identical RaceId text form one race group.
                var raceId = raceIdMem.ToString();

                var umaban = 0;
                umabanGetter(ref umaban);

                // Without a Score column every score stays 0, so the ranking below keeps each race
                // in row order.
                var score = 0.0;
                if (scoreGetter != null) { float s = 0f; scoreGetter(ref s); score = s; }
                double prob;
                if (probGetter != null)
                {
                    float p = 0f; probGetter(ref p);
                    prob = p;
                }
                else
                {
                    // Probability 列が無い場合は Score で代用する
                    prob = score;
                }

                var rank = ReadActualRank(actualRankGetter);
                var finalOdds = ReadFinalOdds(finalOddsGetter);

                var prediction = new BacktestPrediction
                {
                    RaceId = raceId,
                    Umaban = umaban,
                    Score = score,
                    Probability = prob,
                    ActualRank = rank,
                    FinalOdds = finalOdds
                };

                // Rows are appended to their race's list in cursor order, which decides tie order
                // during ranking.
                if (!result.ContainsKey(raceId))
                {
                    result[raceId] = new List<BacktestPrediction>();
                }

                result[raceId].Add(prediction);
            }
        }

        // 各レース内でScoreの降順にソートしてPredictedRankを設定
        foreach (var kvp in result)
        {
            // OrderByDescending is stable, so ties keep row order: scores 0.7, 0.9, 0.7 get
            // PredictedRank 2, 1, 3. The rank is written onto the prediction objects themselves.
            var sorted = kvp.Value.OrderByDescending(p => p.Score).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                sorted[i].PredictedRank = i + 1;
            }
            result[kvp.Key] = sorted;
        }

        // サンプル情報をログ出力
        if (result.Count > 0)
        {
            // Diagnostics only: the first dictionary entry serves as a sample race for debug
            // logging.
            var firstRace = result.First();
            Log.Debug("[ReturnRateMetric] サンプルレース: {RaceId}, 出走頭数: {Count}",
                firstRace.Key, firstRace.Value.Count);

            var topPred = firstRace.Value.FirstOrDefault(p => p.PredictedRank == 1);
            if (topPred != null)
            {
                Log.Debug("[ReturnRateMetric] 予測1位: Umaban={Umaban}, Score={Score:F4}, ActualRank={ActualRank}, FinalOdds={FinalOdds:F1}",
                    topPred.Umaban, topPred.Score, topPred.ActualRank, topPred.FinalOdds);
            }

            // No winner is found when no row has ActualRank 1, for example when the ActualRank
            // column is absent and every rank defaults to 0.
            var actualWinner = firstRace.Value.FirstOrDefault(p => p.ActualRank == 1);
            if (actualWinner != null)
            {
                Log.Debug("[ReturnRateMetric] 実際の1着: Umaban={Umaban}, Score={Score:F4}, PredictedRank={PredictedRank}, FinalOdds={FinalOdds:F1}",
                    actualWinner.Umaban, actualWinner.Score, actualWinner.PredictedRank, actualWinner.FinalOdds);
            }
            else
            {
                Log.Warning("[ReturnRateMetric] 実際の1着が見つかりません（ActualRank==1の馬がいない）");
            }
        }

        return result;
    }

    /// <summary>
    /// A missing column yields rank 0.
    /// </summary>
    private static int ReadActualRank(ValueGetter<int>? getter)
    {
        if (getter == null) return 0;
        var v = 0;
        getter(ref v);
        return v;
    }

    private static decimal ReadFinalOdds(ValueGetter<float>? getter)
    {
        if (getter == null) return 0m;
        var v = 0f;
        getter(ref v);
        // A float such as 3.5 converts to 3.5m, while NaN or infinite odds throw
        // OverflowException, which ends up as a 0.0 metric.
        return (decimal)v;
    }
}
