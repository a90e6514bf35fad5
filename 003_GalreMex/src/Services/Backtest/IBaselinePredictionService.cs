/*
 * Lists the baselines on offer and produces backtest predictions for one of them, chosen by
 * baselineId. Races are picked by a FilterConfig and an optional date range.
 */
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Backtest;

public interface IBaselinePredictionService
{
    IReadOnlyList<BaselineInfo> GetAvailableBaselines();

    Task<BacktestPredictionResult> GenerateBaselinePredictionsAsync(
        string baselineId,
        FilterConfig filter,
        DateTime? startDate,
        DateTime? endDate,
        int randomSeed,
        IProgress<BacktestPredictionProgress>? progress = null,
        CancellationToken cancellationToken = default
    );
}
