namespace GalreMex.Services.Events;

/// <summary>
/// 予測イベントの分類。論理的な変化（確定情報に基づく変化）と、オッズ変動等による情報（参考情報）を分ける。
/// </summary>
public enum PredictionEventCategory
{
    /// <summary>論理的な変化（取消・騎手変更・枠順・出走確定・予想外順位 等）。</summary>
    Change,

    /// <summary>情報（オッズ変動 等の参考情報）。</summary>
    Information,
}
