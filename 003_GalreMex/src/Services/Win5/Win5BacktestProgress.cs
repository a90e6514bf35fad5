/*
 * Immutable per-date progress report from the WIN5 backtest. ProgressPercentage is a fraction, so
 * date 3 of 12 reports 0.25, and CompletedRoundResults holds only that date's results.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>WIN5 バックテストの進捗。</summary>
public sealed class Win5BacktestProgress
{
    /// <summary>処理中の回 (1 始まり)。</summary>
    public int CurrentRound { get; init; }

    /// <summary>対象の回数。</summary>
    public int TotalRounds { get; init; }

    /// <summary>進捗率 (0.0〜1.0)。</summary>
    public double ProgressPercentage { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>この通知までに終えた回の結果 (シナリオ分)。</summary>
    public IReadOnlyList<Win5BacktestRoundResult>? CompletedRoundResults { get; init; }
}
