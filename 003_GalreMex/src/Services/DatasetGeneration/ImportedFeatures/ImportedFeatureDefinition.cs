using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込（取込）特徴量の定義。
/// </summary>
/// <remarks>
/// ストア（imported.sqlite の definitions 表）とモデル設定・保存済みモデル（JSON）の両方に保存されるため、
/// 設定可能なプロパティだけで構成する。
/// </remarks>
public class ImportedFeatureDefinition
{
    /// <summary>特徴量ID（データセットの列キーになる）</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>表示名</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>説明（なければ null）</summary>
    public string? Description { get; set; }

    /// <summary>結合キーの種類（馬 / レース / 出走単位）</summary>
    public ImportedFeatureJoinKind JoinKind { get; set; }

    /// <summary>尺度（間隔・比率は数値として取り込む）</summary>
    public ScaleType Scale { get; set; } = ScaleType.Ratio;

    /// <summary>取込元ファイル名（未取込なら null）</summary>
    public string? SourceFileName { get; set; }

    /// <summary>最終取込日時（未取込なら null）</summary>
    public DateTime? ImportedAt { get; set; }

    /// <summary>取込済みの値の件数</summary>
    public int RowCount { get; set; }

    /// <summary>
    /// 派生特徴量の参照元として注入するだけの定義か。
    /// true の定義は値をデータセットに注入するが、列として選択・一覧表示しない
    /// </summary>
    public bool InjectionOnly { get; set; }
}
