namespace GalreMex.Services.Settings;

/// <summary>
/// 使用モデルを記憶する画面（スロット）。
/// </summary>
public enum ModelSelectionSlot
{
    /// <summary>予測タブ</summary>
    Prediction,
    /// <summary>バックテストタブ</summary>
    Backtest,
    /// <summary>自動投票タブ</summary>
    Voting,
    /// <summary>WIN5 タブ</summary>
    Win5,
    /// <summary>WIN5 バックテストタブ</summary>
    Win5Backtest,
}
