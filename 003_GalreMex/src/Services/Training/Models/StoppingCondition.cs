/*
 * Holds the stop rules for hyperparameter tuning, where zero for MaxTrials or MaxTimeMinutes means
 * no limit. ManualStopOnly overrides both limits. HasAnyLimit does not check ManualStopOnly, so it
 * can be true while both HasReached checks return false.
 */
using Newtonsoft.Json;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// ハイパーパラメータチューニングの停止条件
/// </summary>
public class StoppingCondition
{
    /// <summary>
    /// 最大試行回数（0 = 無制限）
    /// </summary>
    public int MaxTrials { get; set; }

    /// <summary>
    /// 最大学習時間（分単位、0 = 無制限）
    /// </summary>
    public int MaxTimeMinutes { get; set; }

    /// <summary>
    /// 早期打ち切り設定
    /// </summary>
    public EarlyStoppingConfig EarlyStopping { get; set; } = new();

    /// <summary>
    /// いずれかの停止条件が設定されているかどうか
    /// </summary>
    public bool HasAnyLimit => MaxTrials > 0 || MaxTimeMinutes > 0 || EarlyStopping.Enabled;

    /// <summary>試行回数または時間の上限を使用するか（手動停止専用ではない場合のみtrue）。</summary>
    [JsonIgnore]
    public bool HasTrialOrTimeLimit => !ManualStopOnly && (MaxTrials > 0 || MaxTimeMinutes > 0);

    /// <summary>試行回数の上限で停止するかどうか</summary>
    public bool HasReachedMaxTrials(int currentTrial)
    {
        // For example, MaxTrials 20 reports a stop once currentTrial reaches 20. With MaxTrials 0
        // it never does.
        return !ManualStopOnly && MaxTrials > 0 && currentTrial >= MaxTrials;
    }

    /// <summary>時間上限で停止するかどうか</summary>
    public bool HasReachedTimeLimit(double elapsedMinutes)
    {
        return !ManualStopOnly && MaxTimeMinutes > 0 && elapsedMinutes >= MaxTimeMinutes;
    }

    /// <summary>試行回数・時間の上限を使わず、手動停止のみで終了するかどうか</summary>
    public bool ManualStopOnly { get; set; }
}
