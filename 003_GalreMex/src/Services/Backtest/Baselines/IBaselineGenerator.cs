/*
 * Contract for baseline predictors in backtesting. Each generator has an ID, a display name and a
 * description for listing. Given one race's horses and its odds, win odds, place odds range and
 * place payouts, it returns that race's BacktestPrediction list.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Baselines;

public interface IBaselineGenerator
{
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    /// <summary>
    /// この意思決定ルールの検証に適した戦略ID（ベースライン一覧で選択すると、検証画面の戦略もこれに切り替わる）。
    /// 戦略固定のベースライン（戦略がルール本体のもの）は null。
    /// </summary>
    string? RecommendedStrategyId { get; }

    /// <summary>シードは Generator 内部でレースID連鎖から派生させるため、外部 RNG は受け取らない。</summary>
    List<BacktestPrediction> GeneratePredictions(
        string raceId,
        IReadOnlyList<SE> horses,
        O1 odds,
        Dictionary<int, decimal> winOdds,
        Dictionary<int, decimal> placeOddsMin,
        Dictionary<int, decimal> placeOddsMax,
        Dictionary<int, int> placePayouts
    );
}
