namespace GalreMex.Services.Features;

/// <summary>
/// 特徴量のカテゴリ
/// </summary>
public enum FeatureCategory
{
    /// <summary>馬</summary>
    Horse,

    /// <summary>騎手</summary>
    Jockey,

    /// <summary>調教師</summary>
    Trainer,

    /// <summary>レース</summary>
    Race,

    /// <summary>過去成績</summary>
    PastPerformance,

    /// <summary>オッズ</summary>
    Odds,

    /// <summary>血統</summary>
    Pedigree,
}
