namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// レース一覧ヒートマップの指標。
/// </summary>
public enum HeatmapMode
{
    /// <summary>有効頭数（予測自信度）</summary>
    EffectiveNumber,
    /// <summary>市場オッズとの KL ダイバージェンス（市場乖離度）</summary>
    KLDivergence,
    /// <summary>最大期待値</summary>
    MaxExpectedValue,
}
