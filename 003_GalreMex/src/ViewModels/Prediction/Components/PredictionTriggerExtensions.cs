namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予測トリガーの表示名（ログや UI 向け）。
/// </summary>
public static class PredictionTriggerExtensions
{
    /// <summary>
    /// トリガーの日本語表示名を返します。
    /// </summary>
    public static string ToDisplayName(this PredictionTrigger trigger) => trigger switch
    {
        PredictionTrigger.Manual => "手動ボタン",
        PredictionTrigger.EventNotificationBar => "当日イベント通知バーのボタン",
        PredictionTrigger.EdgeFinder => "妙味ファインダーボタン",
        PredictionTrigger.AutoPredictQueue => "自動予測キュー",
        PredictionTrigger.AllRacesFollowUp => "全レース追従の自動予測",
        _ => trigger.ToString(),
    };
}
