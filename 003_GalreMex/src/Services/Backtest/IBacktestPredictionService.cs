/*
 * Backtest pipeline contracts. One service builds per-race predictions from a SavedModelInfo over
 * an optional date range. A second replays those predictions as bets under a BacktestConfig,
 * either with an explicit IBettingStrategy or without one. A presenter opens the expected value
 * and Kelly strategy dialogs and returns their result.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;
using GalreMex.Services.Backtest.Strategies;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Backtest;

/// <summary>
/// Kinds of notice about where the backtest period lies; None means there is nothing to report.
/// </summary>
public enum BacktestBoundaryNoticeKind
{
    None,
    UnknownBoundary,
    InSampleOverlap,
}

public interface IBacktestPredictionService
{
    Task<BacktestPredictionResult> GeneratePredictionsAsync(
        SavedModelInfo modelInfo,
        DateTime? startDate,
        DateTime? endDate,
        IProgress<BacktestPredictionProgress>? progress = null,
        CancellationToken cancellationToken = default
    );
}

public interface IBacktestService
{
    /// <summary>
    /// Predictions are keyed by a string race ID, and each race maps to its own list.
    /// </summary>
    Task<BacktestResult> RunBacktestAsync(
        BacktestConfig config,
        IReadOnlyDictionary<string, List<BacktestPrediction>> predictionsByRaceId,
        IProgress<BacktestProgress>? progress = null,
        CancellationToken cancellationToken = default
    );

    Task<BacktestResult> RunBacktestAsync(
        BacktestConfig config,
        IReadOnlyDictionary<string, List<BacktestPrediction>> predictionsByRaceId,
        IBettingStrategy strategy,
        IProgress<BacktestProgress>? progress = null,
        CancellationToken cancellationToken = default
    );
}

public interface IBacktestStrategyDialogPresenter
{
    BacktestStrategyDialogResult ShowExpectedValueStrategy();
    BacktestStrategyDialogResult ShowKellyStrategy();
}
