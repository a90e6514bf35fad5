namespace GalreMex.Services.Features;

/// <summary>
/// 特徴量定義
/// </summary>
public interface IFeatureDefinition
{
    /// <summary>特徴量名（カタログ内で一意）</summary>
    string Name { get; }

    /// <summary>説明</summary>
    string Description { get; }

    /// <summary>カテゴリ</summary>
    FeatureCategory Category { get; }

    /// <summary>値の種類</summary>
    FeatureType FeatureType { get; }

    /// <summary>この特徴量の計算に必要な他の特徴量の名前</summary>
    IReadOnlyList<string> Dependencies { get; }
}
