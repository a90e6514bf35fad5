/*
 * Root object of library.json. Under the service's camel-case options its properties appear as
 * version, name, description, createdAt, updatedAt and specs. Version defaults to 1.0 and Specs to
 * an empty list.
 */
using GalreMex.ViewModels.FeatureList;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 派生特徴量スペックの集合。
/// JSON保存形式（library.json）のルートオブジェクト。
/// </summary>
public class FeatureSpecSet
{
    /// <summary>JSON形式のバージョン</summary>
    public string Version { get; set; } = "1.0";

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>作成日時（初回保存時に自動設定）</summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>更新日時（保存のたびに自動更新）</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>特徴量スペックの一覧</summary>
    public List<DerivedFeatureSpec> Specs { get; set; } = [];
}
