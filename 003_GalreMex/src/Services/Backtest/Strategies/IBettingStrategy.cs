using System.Collections.Generic;
using JvLinkWrapper.Models;
using GalreMex.Services.Backtest.Models;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 賭け方戦略を定義するインターフェース
/// </summary>
public interface IBettingStrategy
{
    /// <summary>
    /// 戦略の一意識別子
    /// </summary>
    string Id { get; }

    /// <summary>
    /// 戦略の表示名（UI表示用）
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// 投票の種別
    /// </summary>
    BetType BetType { get; }

    /// <summary>
    /// 予測から投票リストを生成（残高非依存）
    /// </summary>
    /// <param name="predictions">レースの馬ごとの予測リスト</param>
    /// <param name="unitBet">1レースあたりの基本賭け金単位（円）</param>
    /// <returns>投票リスト（馬番導出可能なもの）</returns>
    IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet);

    // ===== Kelly対応オーバーロード =====

    /// <summary>
    /// 予測から投票リストを生成（残高依存戦略用オーバーロード）
    /// </summary>
    /// <param name="predictions">レースの馬ごとの予測リスト</param>
    /// <param name="unitBet">1レースあたりの基本賭け金単位（円）</param>
    /// <param name="currentBalance">現在の資産残高（円）</param>
    /// <returns>投票リスト（馬番導出可能なもの）</returns>
    public IReadOnlyList<(string KumibanOrNumber, decimal Amount)> CalculateBets(
        IReadOnlyList<BacktestPrediction> predictions,
        decimal unitBet,
        decimal currentBalance)
    {
        // A default interface method. BettingStrategyBase declares a virtual method with this
        // signature, so derived classes reach their own override even when called through the
        // interface.
        return CalculateBets(predictions, unitBet);
    }

    /// <summary>
    /// 投票の払戻を計算する
    /// </summary>
    /// <param name="bets">投票リスト</param>
    /// <param name="payout">配当結果</param>
    /// <returns>払戻額</returns>
    decimal CalculateReturn(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        HR payout);

    /// <summary>
    /// 予測データから直接払戻額を計算する（オッズベース）
    /// </summary>
    /// <param name="bets">投票リスト（賭け金額を含む）</param>
    /// <param name="predictions">予測リスト（FinalOdds、Umaban、ActualRank含む）</param>
    /// <returns>払戻額</returns>
    decimal CalculateReturnFromPredictions(
        IReadOnlyList<(string KumibanOrNumber, decimal Amount)> bets,
        IReadOnlyList<BacktestPrediction> predictions);
}
