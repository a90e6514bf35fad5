/*
 * Checks a saved tuning session against the chosen trainer before any data is loaded. Returns the
 * first reason it cannot be resumed as display text, or null when it can.
 */
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// 中断したチューニングセッションを、データを読み込む前に再開できるか確かめる
/// </summary>
public static class TuningResumeCompatibility
{
    /// <summary>
    /// 再開できない理由（表示用）を返す。再開できるなら null
    /// </summary>
    public static string? GetPreflightError(TuningSession session, ITrainerDefinition trainer)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(trainer);

        if (!session.CanResume)
        {
            return "このセッションは中断されたものではないか、残りの試行がありません。";
        }

        // The trainer id must match exactly (ordinal, case-sensitive) and the task type must also
        // match. Either mismatch gives the same message.
        if (!string.Equals(session.TrainerId, trainer.Id, StringComparison.Ordinal) || session.TaskType != trainer.SupportedTask)
        {
            return $"セッションのトレーナー '{session.TrainerDisplayName}' と現在のトレーナーが一致しません。";
        }

        if (session.EffectiveTargetType is null)
        {
            return "セッションに目的変数が記録されていないため再開できません。新しく学習してください。";
        }

        return null;
    }
}
