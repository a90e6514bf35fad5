namespace GalreMex.Services.Training.Models;

/// <summary>
/// チューニングセッションの状態
/// </summary>
public enum TuningSessionState
{
    /// <summary>
    /// 作成済み（未開始）
    /// </summary>
    Created,

    /// <summary>
    /// 実行中
    /// </summary>
    InProgress,

    /// <summary>
    /// 完了（全試行終了または停止条件による終了）
    /// </summary>
    Completed,

    /// <summary>
    /// キャンセル済み（残り試行があれば再開可能）
    /// </summary>
    Cancelled
}
