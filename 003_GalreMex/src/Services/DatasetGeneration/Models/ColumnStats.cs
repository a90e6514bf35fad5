using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// 1列分の変換統計（学習時に Fit した値）。
/// </summary>
/// <remarks>
/// 変換器 (ITransformer) が GetStats で書き出し、SetStats で復元する。
/// モデルと一緒に JSON で保存されるため、設定可能なプロパティだけで構成する。
/// 変換方法ごとに使う項目が異なり、使わない項目は null のまま。
/// </remarks>
public class ColumnStats
{
    /// <summary>変換方法（推論時はこれに対応する変換器を作り直す）</summary>
    public TransformationType TransformationType { get; set; }

    /// <summary>平均（数値列。欠損補完にも使う）</summary>
    public double? Mean { get; set; }

    /// <summary>標準偏差（Standardization）</summary>
    public double? Std { get; set; }

    /// <summary>最小値（Normalization）</summary>
    public double? Min { get; set; }

    /// <summary>最大値（Normalization）</summary>
    public double? Max { get; set; }

    /// <summary>ビン境界（Binning）</summary>
    public List<double>? BinEdges { get; set; }

    /// <summary>カテゴリ一覧（OneHot。保存順が出力列順）</summary>
    public List<string>? Categories { get; set; }

    /// <summary>カテゴリ → ラベル番号（Label）</summary>
    public Dictionary<string, int>? LabelMap { get; set; }

    /// <summary>ハッシュビット数（OneHotHash）</summary>
    public int? NumberOfBits { get; set; }

    /// <summary>カテゴリ → ターゲット平均値（Target）</summary>
    public Dictionary<string, double>? TargetMeans { get; set; }

    /// <summary>全体のターゲット平均値（Target。未知カテゴリに使う）</summary>
    public double? GlobalTargetMean { get; set; }

    /// <summary>欠損値処理戦略（設定文字列）</summary>
    public string? MissingValueStrategy { get; set; }

    /// <summary>この列から出力される列名（出力順）</summary>
    public List<string>? OutputColumnNames { get; set; }

    /// <summary>低頻度カテゴリ集約情報（OneHot / Label で集約を使ったときだけ）</summary>
    public LowFrequencyAggregationInfo? LowFrequencyAggregation { get; set; }
}

/// <summary>
/// 低頻度カテゴリ集約の設定と結果
/// </summary>
public class LowFrequencyAggregationInfo
{
    /// <summary>最小出現回数（これ未満のカテゴリを集約）</summary>
    public int? FrequencyThreshold { get; set; }

    /// <summary>最大カテゴリ数</summary>
    public int? MaxCategories { get; set; }

    /// <summary>カバー率（上位カテゴリで覆う割合、0.0-1.0）</summary>
    public double? CoverageRatio { get; set; }

    /// <summary>集約されたカテゴリ（なければ null）</summary>
    public List<string>? AggregatedCategories { get; set; }

    /// <summary>集約前のカテゴリ数</summary>
    public int OriginalCategoryCount { get; set; }

    /// <summary>集約後のカテゴリ数</summary>
    public int FinalCategoryCount { get; set; }
}
