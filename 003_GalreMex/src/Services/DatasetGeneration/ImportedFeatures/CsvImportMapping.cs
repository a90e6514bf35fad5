using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// CSVの列と持込特徴量の結合キー・値の対応（全行読込・検証に使う）。
/// </summary>
public class CsvImportMapping
{
    /// <summary>結合キーの種類</summary>
    public ImportedFeatureJoinKind JoinKind { get; init; }

    /// <summary>レースIDの列名（レース・出走単位のとき必須、馬単位は null）</summary>
    public string? RaceIdColumn { get; init; }

    /// <summary>血統登録番号の列名（馬・出走単位のとき必須、レース単位は null）</summary>
    public string? KettoNumColumn { get; init; }

    /// <summary>値の列名</summary>
    public string? ValueColumn { get; init; }

    /// <summary>尺度（間隔・比率は値を数値として検証する）</summary>
    public ScaleType Scale { get; init; } = ScaleType.Ratio;
}
