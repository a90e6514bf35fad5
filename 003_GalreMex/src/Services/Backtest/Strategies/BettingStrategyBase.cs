/*
 * Abstract base for betting strategies. Subclasses supply bet selection and both payout
 * calculations, while the balance-aware CalculateBets defaults to ignoring the balance and
 * forwarding to the two-argument overload.
 */
using System.Collections.Generic;
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 賭け方戦略の基底クラス
/// </summary>
public abstract class BettingStrategyBase : IBettingStrategy
{
    /// <inheritdoc/>
    public abstract string Id { get; }

    /// <inheritdoc/>
    public abstract string DisplayName { get; }

    /// <inheritdoc/>
    public abstract BetType BetType { get; }

    /// <inheritdoc/>
    public abstract IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet);

    /// <inheritdoc/>
    public abstract decimal CalculateReturn(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        HR payout);

    /// <inheritdoc/>
    public abstract decimal CalculateReturnFromPredictions(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        IReadOnlyList<BacktestPrediction> predictions);

    /// <summary>
    /// 残高を考慮して投票リストを生成する（既定では残高を無視する）
    /// </summary>
    public virtual IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet,
        decimal currentBalance)
    {
        // This public virtual method implements the interface member, so a call made through
        // IBettingStrategy reaches a subclass override, such as the Kelly strategy's, rather than
        // the interface's default body.
        return CalculateBets(predictions, unitBet);
    }

    /// <summary>
    /// 賭け金0件の場合の空リストを返すヘルパー
    /// </summary>
    protected static IReadOnlyList<(string KumibanOrNumber, decimal Amount)> EmptyBets()
    {
        // A distinct new list is returned on each call.
        return new List<(string KumibanOrNumber, decimal Amount)>();
    }
}
