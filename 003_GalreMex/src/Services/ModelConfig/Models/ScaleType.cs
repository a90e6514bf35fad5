namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 尺度（第1次分類）
/// </summary>
/// <remarks>
/// 名義・順序はカテゴリとして、間隔・比率は数値として扱う。
/// 列定義JSON・取込特徴量ストアには名前で保存されるため、名前を変えないこと。
/// </remarks>
public enum ScaleType
{
    /// <summary>名義尺度（ID・コードなど、順序を持たないカテゴリ）</summary>
    Nominal,

    /// <summary>順序尺度（着順・人気など、順序を持つ値）</summary>
    Ordinal,

    /// <summary>間隔尺度（差に意味がある数値）</summary>
    Interval,

    /// <summary>比率尺度（比に意味がある数値、0が原点）</summary>
    Ratio,
}
