using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// チューニングの停止条件（最大試行回数・最大時間・Early Stopping）を判定する
/// </summary>
public sealed class TuningStoppingConditionChecker
{
    private readonly StoppingCondition _condition;

    /// <param name="condition">停止条件。null の場合は無制限として扱う。</param>
    public TuningStoppingConditionChecker(StoppingCondition? condition)
    {
        _condition = condition ?? new StoppingCondition();
    }

    /// <summary>
    /// 次の試行を始める前に、停止すべきかを判定する
    /// </summary>
    /// <param name="completedTrials">完了（または採用）済みの試行数</param>
    /// <param name="elapsedMinutes">経過時間（分）</param>
    /// <param name="trialsWithoutImprovement">ベストスコアが連続で改善しなかった試行数</param>
    /// <returns>停止するか、および停止理由（表示用）</returns>
    public (bool ShouldStop, string? Reason) Check(int completedTrials, double elapsedMinutes, int trialsWithoutImprovement)
    {
        // Trial and time limits are ignored in manual-stop-only mode (StoppingCondition handles
        // that); early stopping still applies.
        if (_condition.HasReachedMaxTrials(completedTrials))
        {
            return (true, $"最大試行回数 {_condition.MaxTrials} 回に到達");
        }

        if (_condition.HasReachedTimeLimit(elapsedMinutes))
        {
            return (true, $"最大時間 {_condition.MaxTimeMinutes} 分に到達");
        }

        var earlyStopping = _condition.EarlyStopping;
        if (earlyStopping is { Enabled: true, Patience: > 0 }
            && trialsWithoutImprovement >= earlyStopping.Patience)
        {
            return (true, $"Early Stopping: {earlyStopping.Patience} 回連続でスコア改善なし");
        }

        return (false, null);
    }
}
