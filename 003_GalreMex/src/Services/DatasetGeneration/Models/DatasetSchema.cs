using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// データセットのスキーマ（抽出器が出力する列の定義）
/// </summary>
public class DatasetSchema
{
    /// <summary>データ粒度</summary>
    public DataGranularity Granularity { get; set; }

    /// <summary>識別子列（出力順）</summary>
    public List<ColumnDefinition> IdentifierColumns { get; set; } = new();

    /// <summary>特徴量列（出力順）</summary>
    public List<ColumnDefinition> FeatureColumns { get; set; } = new();

    /// <summary>目的変数列（目的変数を設定しない場合は null）</summary>
    public ColumnDefinition? TargetColumn { get; set; }
}
