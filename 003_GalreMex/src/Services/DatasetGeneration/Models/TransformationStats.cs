namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// データセット全体の変換統計（学習時に Fit した列ごとの統計）。
/// </summary>
/// <remarks>
/// 学習済みモデルと一緒に JSON で保存し、推論時に同じ変換を再現するために使う。
/// </remarks>
public class TransformationStats
{
    /// <summary>統計を計算したモデル設定の名前</summary>
    public string ConfigName { get; set; } = string.Empty;

    /// <summary>統計の計算に使った学習データの件数</summary>
    public int TrainRecordCount { get; set; }

    /// <summary>列名（変換前の論理列名）→ 列の変換統計</summary>
    public Dictionary<string, ColumnStats> ColumnStats { get; set; } = new();

    /// <summary>
    /// 学習時の論理列の順序。特徴量ベクトルはこの順に各列の出力列を並べて組み立てる。
    /// 空なら <see cref="ColumnStats"/> の順序にフォールバックする
    /// </summary>
    public List<string> FeatureColumnOrder { get; set; } = new();
}
