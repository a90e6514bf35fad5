namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予測を実行したきっかけ。
/// </summary>
public enum PredictionTrigger
{
    /// <summary>手動ボタン</summary>
    Manual,
    /// <summary>当日イベント通知バーのボタン</summary>
    EventNotificationBar,
    /// <summary>妙味ファインダーボタン</summary>
    EdgeFinder,
    /// <summary>自動予測キュー</summary>
    AutoPredictQueue,
    /// <summary>全レース追従の自動予測</summary>
    AllRacesFollowUp,
}
