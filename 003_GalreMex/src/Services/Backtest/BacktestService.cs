/*
 * Runs a betting backtest over per-race predictions. A strategy, either passed in or looked up by
 * the config's strategy ID, picks bets for each race, and the stakes and payouts are folded into a
 * running balance. Races are walked in sorted race-ID order on a worker thread. One set of local
 * running totals (balance, investment, return, peak balance, drawdown, bet and hit counts) is
 * carried from race to race, so the order shapes the curve and the drawdown. Each race adds
 * per-bet records and one return-curve point and reports progress, and the totals are copied into
 * the result at the end.
 */
using Serilog;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;

namespace GalreMex.Services.Backtest;

/// <summary>
/// バックテストサービスの実装
/// 予測データに対して投票戦略を適用して収支を集計する
/// </summary>
public class BacktestService : IBacktestService
{
    private readonly IRaceDataService _raceDataService;
    /// <summary>
    /// Resolves a strategy from the config's strategy ID when the caller supplies none.
    /// </summary>
    private readonly IBettingStrategyFactory _strategyFactory;


    /// <summary>
    /// BacktestServiceを初期化します
    /// </summary>
    /// <param name="raceDataService">レースデータサービス</param>
    /// <param name="strategyFactory">戦略ファクトリ</param>
    public BacktestService(IRaceDataService raceDataService, IBettingStrategyFactory strategyFactory)
    {
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _strategyFactory = strategyFactory ?? throw new ArgumentNullException(nameof(strategyFactory));
    }

    /// <inheritdoc/>
    public Task<BacktestResult> RunBacktestAsync(
        BacktestConfig config,
        IReadOnlyDictionary<string, List<BacktestPrediction>> predictionsByRaceId,
        IProgress<BacktestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Passing a null strategy makes the other overload resolve it through the factory from
        // config.StrategyId.
        return RunBacktestAsync(config, predictionsByRaceId, strategy: null, progress, cancellationToken);
    }

    /// <summary>
    /// 直接指定された戦略でバックテストを実行する（UIのカスタム戦略向け）
    /// </summary>
    /// <param name="config">バックテスト設定</param>
    /// <param name="predictionsByRaceId">レースIDごとの予測データ</param>
    /// <param name="strategy">投票戦略（Null許容 — 未指定時は設定から生成）</param>
    /// <param name="progress">進捗報告用のIProgress</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>バックテスト結果</returns>
    public async Task<BacktestResult> RunBacktestAsync(
        BacktestConfig config,
        IReadOnlyDictionary<string, List<BacktestPrediction>> predictionsByRaceId,
        IBettingStrategy? strategy,
        IProgress<BacktestProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Returned as it stands on early exits, so a missing strategy or empty input yields an
        // empty result with zero totals.
        var result = new BacktestResult();

        // 戦略の取得
        if (strategy == null)
        {
            strategy = _strategyFactory.GetStrategy(config.StrategyId);
        }
        if (strategy == null)
        {
            // No exception is raised; the caller gets an empty result without StrategyId or
            // display name set.
            Log.Warning("戦略が見つかりません: {StrategyId}", config.StrategyId);
            return result;
        }

        result.StrategyId = strategy.Id;
        result.StrategyDisplayName = strategy.DisplayName;

        if (predictionsByRaceId == null || predictionsByRaceId.Count == 0)
        {
            return result;
        }

        // Sorting the keys fixes the race order, which matters because each race's bets are sized
        // from the balance left by the races before it.
        var raceIds = predictionsByRaceId.Keys.OrderBy(id => id).ToList();
        var totalRaces = raceIds.Count;

        // 累積計算用
        decimal currentBalance = config.InitialBalance;
        // Investment and return accumulate over all races, and their ratio is the curve's return
        // rate. For example, 1000 staked and 800 returned gives 0.8, and the rate stays 0.0 until
        // anything is staked.
        decimal cumulativeInvestment = 0m;
        decimal cumulativeReturn = 0m;
        // Peak balance starts at the initial balance, so a run that only loses still measures
        // drawdown from the starting funds.
        decimal maxBalance = config.InitialBalance;
        decimal maxDrawdown = 0m;
        int processedRaces = 0;
        int totalBets = 0;
        int hits = 0;

        await Task.Run(() =>
        {
            foreach (var raceId in raceIds)
            {
                // On cancellation the loop ends, the totals gathered so far are still written to
                // the result, and no exception is thrown.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (!predictionsByRaceId.TryGetValue(raceId, out var predictions) || predictions == null || predictions.Count == 0)
                {
                    // Races without predictions add no curve point, are not counted in TotalRaces
                    // and report no progress.
                    continue;
                }

                // 投票戦略で買い目を決定
                var bets = strategy.CalculateBets(predictions, config.UnitBet, currentBalance);

                // 収支計算
                if (bets.Count > 0)
                {
                    var totalBetAmount = bets.Sum(b => b.Amount);
                    cumulativeInvestment += totalBetAmount;
                    currentBalance -= totalBetAmount;
                    totalBets += bets.Count;

                    // 払戻額を合算で算出（ワイド等の二重加算を防ぐ）
                    var finalReturn = strategy.CalculateReturnFromPredictions(bets, predictions);
                    cumulativeReturn += finalReturn;
                    currentBalance += finalReturn;

                    // Hits counts races with a positive combined return, not individual winning
                    // bets, so a race with three bets and one payout adds one hit.
                    if (finalReturn > 0)
                    {
                        hits++;
                    }

                    // 最大資金更新の追跡
                    if (currentBalance > maxBalance)
                    {
                        maxBalance = currentBalance;
                    }
                    // Example: starting at 10000, the balance rises to 12000 and then falls to
                    // 9000, giving a drawdown of 3000. That stays the maximum unless a later fall
                    // from a peak is deeper.
                    var drawdown = maxBalance - currentBalance;
                    if (drawdown > maxDrawdown)
                    {
                        maxDrawdown = drawdown;
                    }

                    // 各買い目のBetResult記録（既存グラフ用）
                    foreach (var bet in bets)
                    {
                        // 個別の的中判定はCalculateReturnFromPredictionsの結果から推定
                        var singleReturn = strategy.CalculateReturnFromPredictions(
                            new List<(string, decimal)> { bet }, predictions);
                        decimal betOdds = 0m;
                        decimal betPlaceOddsMin = 0m;
                        decimal betPlaceOddsMax = 0m;
                        double betProbability = 0.0;
                        // Odds and probability are filled only when the bet target parses as a
                        // horse number found in the predictions; other targets keep zeros.
                        if (int.TryParse(bet.KumibanOrNumber, out int umaban))
                        {
                            var pred = predictions.FirstOrDefault(p => p.Umaban == umaban);
                            if (pred != null)
                            {
                                betOdds = pred.FinalOdds;
                                betPlaceOddsMin = pred.FinalPlaceOddsMin;
                                betPlaceOddsMax = pred.FinalPlaceOddsMax;
                                betProbability = pred.Probability;
                            }
                        }
                        // Every bet of a race records the balance after the whole race settled,
                        // not a running per-bet balance.
                        result.BetResults.Add(new BetResult
                        {
                            RaceId = raceId,
                            BetType = strategy.BetType,
                            Target = bet.KumibanOrNumber,
                            BetAmount = bet.Amount,
                            ReturnAmount = singleReturn,
                            CumulativeBalance = currentBalance,
                            Odds = betOdds,
                            PlaceOddsMin = betPlaceOddsMin,
                            PlaceOddsMax = betPlaceOddsMax,
                            Probability = betProbability
                        });
                    }
                }

                // 累積リターン率の計算
                double cumulativeReturnRate = cumulativeInvestment > 0
                    ? (double)cumulativeReturn / (double)cumulativeInvestment
                    : 0.0;

                // 累積リターン曲線データの記録
                result.ReturnCurve.Add(new ReturnCurvePoint
                {
                    RaceIndex = processedRaces,
                    RaceId = raceId,
                    CumulativeInvestment = cumulativeInvestment,
                    CumulativeReturn = cumulativeReturn,
                    CumulativeReturnRate = cumulativeReturnRate,
                    Balance = currentBalance
                });

                // RaceIndex on the curve point is zero-based because it is read before this
                // increment, while progress reports the one-based count after it.
                processedRaces++;

                // 進捗報告
                progress?.Report(new BacktestProgress
                {
                    CurrentRaceIndex = processedRaces,
                    TotalRaces = totalRaces,
                    CurrentRaceId = raceId,
                    CurrentBalance = currentBalance,
                    CurrentReturnRate = cumulativeReturnRate,
                    Message = $"処理中: {raceId}"
                });
            }
        });

        // TotalRaces counts only races that had predictions and were processed before any
        // cancellation.
        result.TotalRaces = processedRaces;
        result.TotalBets = totalBets;
        result.Hits = hits;
        result.TotalInvestment = cumulativeInvestment;
        result.TotalReturn = cumulativeReturn;
        result.MaxDrawdown = maxDrawdown;

        return result;
    }
}
