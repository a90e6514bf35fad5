using GalreMex.Services.Backtest;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Tuning.Metrics;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// <see cref="ITuningMetricFactory"/> の標準実装。
/// 回収率は <see cref="ReturnRateMetric"/>（バックテスト経由）、それ以外は <see cref="StandardMetric"/> を返す。
/// </summary>
public sealed class TuningMetricFactory : ITuningMetricFactory
{
    private readonly IBacktestService _backtestService;

    public TuningMetricFactory(IBacktestService backtestService)
    {
        _backtestService = backtestService ?? throw new ArgumentNullException(nameof(backtestService));
    }

    /// <inheritdoc/>
    public ITuningMetric Create(
        TuningMetricType metricType,
        TaskType taskType,
        string? returnRateStrategyId = null,
        decimal returnRateUnitBet = 100m)
    {
        if (metricType == TuningMetricType.ReturnRate)
        {
            // Without a strategy there is nothing to back-test, so this fails instead of silently
            // scoring every trial as zero.
            if (string.IsNullOrWhiteSpace(returnRateStrategyId))
            {
                throw new ArgumentException(
                    "回収率メトリックには賭け戦略IDの指定が必要です。",
                    nameof(returnRateStrategyId));
            }

            return new ReturnRateMetric(_backtestService, returnRateStrategyId, returnRateUnitBet);
        }

        // StandardMetric validates that the metric fits the task and throws otherwise.
        return new StandardMetric(metricType, taskType);
    }
}
