using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// 評価指標の種類から <see cref="ITuningMetric"/> を構築するファクトリー
/// </summary>
public interface ITuningMetricFactory
{
    /// <summary>
    /// 評価指標を作成する
    /// </summary>
    /// <param name="metricType">評価指標の種類</param>
    /// <param name="taskType">タスク種別（指標との整合性検証・自動選択に使う）</param>
    /// <param name="returnRateStrategyId">回収率評価に使う戦略ID（<see cref="TuningMetricType.ReturnRate"/> の場合は必須）</param>
    /// <param name="returnRateUnitBet">回収率評価の1頭あたり固定賭け金</param>
    ITuningMetric Create(
        TuningMetricType metricType,
        TaskType taskType,
        string? returnRateStrategyId = null,
        decimal returnRateUnitBet = 100m);
}
