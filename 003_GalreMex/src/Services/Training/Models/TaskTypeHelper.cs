/*
 * Derives task settings from a prediction target: the task kind, which EvaluationMetrics uses to
 * choose its primary metric; the default score direction; and a Japanese label for a task kind.
 * Each mapping is a switch with a catch-all arm, so any enum value, listed or not, gets a result
 * without throwing.
 */
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// モデル設定のターゲットタイプからタスク種別への変換ヘルパー
/// </summary>
public static class TaskTypeHelper
{
    /// <summary>
    /// 予測対象タイプからタスク種別を自動決定
    /// </summary>
    public static TaskType GetTaskType(TargetType targetType)
    {
        // The Ranking target is regression on finishing position, and RankingScore is the only
        // target mapped to the Ranking task. Custom and any unlisted value fall back to
        // Regression.
        return targetType switch
        {
            TargetType.Ranking => TaskType.Regression,
            TargetType.Time => TaskType.Regression,
            TargetType.UmabanWinProbability => TaskType.Regression,
            TargetType.Top3Binary => TaskType.BinaryClassification,
            TargetType.WinnerBinary => TaskType.BinaryClassification,
            TargetType.FavoriteWin => TaskType.BinaryClassification,
            TargetType.TopFavoriteFinish => TaskType.BinaryClassification,
            TargetType.HighDividend => TaskType.BinaryClassification,
            TargetType.WinningUmaban => TaskType.MulticlassClassification,
            TargetType.RankingScore => TaskType.Ranking,
            TargetType.Custom => TaskType.Regression,
            _ => TaskType.Regression
        };
    }

    /// <summary>
    /// 予測対象タイプからスコア方向のデフォルト値を取得（Tierスコアリングに必須）
    /// </summary>
    public static ScoreDirection? GetDefaultScoreDirection(TargetType targetType)
    {
        // Only Ranking and Time are LowerIsBetter. Every other non-Custom target, including the
        // classification targets and any unlisted value, falls to HigherIsBetter; for example,
        // WinnerBinary, where a larger output is better.
        return targetType switch
        {
            TargetType.Ranking => ScoreDirection.LowerIsBetter,           // 着順：低いほど良い
            TargetType.Time => ScoreDirection.LowerIsBetter,               // タイム：低いほど良い
            TargetType.UmabanWinProbability => ScoreDirection.HigherIsBetter, // 馬別勝率：高いほど良い
            TargetType.Custom => null,                                      // カスタム：ユーザー指定
            _ => ScoreDirection.HigherIsBetter                              // その他：高いほど良い
        };
    }

    /// <summary>
    /// タスク種別の表示名を取得
    /// </summary>
    public static string GetDisplayName(TaskType taskType)
    {
        return taskType switch
        {
            TaskType.BinaryClassification => "二値分類",
            TaskType.MulticlassClassification => "多クラス分類",
            TaskType.Regression => "回帰",
            TaskType.Ranking => "ランキング",
            _ => "不明"
        };
    }
}
