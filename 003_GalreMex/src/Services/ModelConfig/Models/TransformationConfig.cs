namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 変換設定
/// </summary>
public class TransformationConfig
{
    /// <summary>変換タイプ</summary>
    public TransformationType Type { get; set; }

    /// <summary>ビン分割時のビン数（Binの場合）</summary>
    public int? BinCount { get; set; }

    /// <summary>欠損値処理戦略（数値/カテゴリ型で欠損補完が必要な時）</summary>
    public string? MissingValueStrategy { get; set; }

    /// <summary>最小カテゴリ頻度（グルーピング時の閾値）</summary>
    public int? MinCategoryFrequency { get; set; }

    /// <summary>最大カテゴリ数</summary>
    public int? MaxCategories { get; set; }

    /// <summary>カバー率（WOE/TargetEncoding用、0.0-1.0）</summary>
    public double? CoverageRatio { get; set; }

    /// <summary>ハッシュビット数（FeatureHashing用、1-30）</summary>
    public int? NumberOfBits { get; set; }
}
