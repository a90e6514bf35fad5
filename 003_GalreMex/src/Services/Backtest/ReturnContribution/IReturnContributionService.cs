/*
 * Computes a ReturnContributionResult for a saved model, a backtest config and a betting strategy,
 * with optional progress reporting and cancellation.
 */
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Backtest.ReturnContribution;

public interface IReturnContributionService
{
    /// <summary>
    /// Default for ComputeAsync's permutationCount, so one permutation runs unless the caller
    /// passes more.
    /// </summary>
    public const int DefaultPermutationCount = 1;

    Task<ReturnContributionResult> ComputeAsync(
        SavedModelInfo modelInfo,
        BacktestConfig config,
        IBettingStrategy strategy,
        int permutationCount = DefaultPermutationCount,
        IProgress<ReturnContributionProgress>? progress = null,
        CancellationToken cancellationToken = default
    );
}
