namespace GalreMex.Services.Features;

/// <summary>
/// 特徴量の値の種類
/// </summary>
public enum FeatureType
{
    /// <summary>数値（大きさ・差に意味がある）</summary>
    Numeric,

    /// <summary>カテゴリ（ラベル。順序を持たない）</summary>
    Categorical,

    /// <summary>順序（順序に意味があり、差には意味がない）</summary>
    Ordinal,
}
