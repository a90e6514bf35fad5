namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// データセットの1行（馬単位なら1レースの1頭、レース単位なら1レース）
/// </summary>
/// <remarks>
/// 抽出器 (IDataExtractor) が作り、派生特徴量・取込特徴量の付与、変換、学習データ準備へ順に流れる。
/// 列の値は列キーで引く辞書に持つ。値の型は抽出元のまま（数値は boxed double/int、コードは string など）。
/// </remarks>
public class DatasetRow
{
    /// <summary>レースID</summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>開催日（yyyyMMdd の整数。不明なら 0）</summary>
    public int RaceDate { get; set; }

    /// <summary>識別子列（列キー → 値）。学習の入力には使わない</summary>
    public Dictionary<string, object> Identifiers { get; set; } = new();

    /// <summary>分析データ列（列キー → 値）。派生特徴量・取込特徴量もここに追加される</summary>
    public Dictionary<string, object?> Features { get; set; } = new();

    /// <summary>変換後の特徴量（出力列名 → 値）。プレビュー表示で <see cref="Features"/> より優先する</summary>
    public Dictionary<string, double> TransformedFeatures { get; set; } = new();

    /// <summary>目的変数の値。計算できない行は null</summary>
    public object? Target { get; set; }

    /// <summary>
    /// 過去走のレースID（何走前 → レースID）。過去走を抽出した馬単位の行だけが持ち、それ以外は null
    /// </summary>
    public Dictionary<int, string>? PastRaceIds { get; set; }
}
