/*
 * Converts a horse's run time from tenths of a second into seconds as a float regression label; a
 * time of 0 yields null.
 */
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Labeling.Labelers;

/// <summary>
/// タイムラベラー（回帰）
/// SE.Time（0.1秒単位、例 1234 = 123.4秒）を秒に変換して Float で返す
/// </summary>
public class TimeLabeler : ILabeler
{
    public string Id => "time";
    public string DisplayName => "タイム";
    public string Description => "走破タイム（秒）を回帰ラベルとして使用。";
    public TargetType TargetType => TargetType.Time;
    public TaskType ResultingTaskType => TaskType.Regression;

    public object? ComputeLabel(SE horse, RA race)
    {
        if (horse.Time == 0) return null;
        // Dividing by the float 10f keeps the fraction, so 1234 becomes 123.4.
        return horse.Time / 10f;
    }
}
