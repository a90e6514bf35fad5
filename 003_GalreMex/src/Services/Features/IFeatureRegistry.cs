namespace GalreMex.Services.Features;

/// <summary>
/// 特徴量カタログ（特徴量定義の登録と検索）
/// </summary>
public interface IFeatureRegistry
{
    /// <summary>特徴量定義を登録する。同名の定義が登録済みなら InvalidOperationException</summary>
    void Register(IFeatureDefinition definition);

    /// <summary>登録済みの特徴量定義（登録順）</summary>
    IReadOnlyList<IFeatureDefinition> GetRegisteredFeatures();

    /// <summary>指定カテゴリの特徴量定義（登録順）</summary>
    IReadOnlyList<IFeatureDefinition> GetFeaturesByCategory(FeatureCategory category);

    /// <summary>名前で特徴量定義を引く。見つからなければ null</summary>
    IFeatureDefinition? GetFeatureByName(string name);
}
