using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// モデル設定
/// </summary>
public class ModelConfig
{
    /// <summary>設定名</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>作成日時</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>更新日時</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>設定バージョン</summary>
    public string Version { get; set; } = "2.0";

    /// <summary>データの粒度（1つのモデルは1つの粒度）</summary>
    public DataGranularity DataGranularity { get; set; }

    /// <summary>過去走データ付与設定（出走情報モードのみ）</summary>
    public PastRaceConfig? PastRace { get; set; }

    /// <summary>抽出フィルタ設定</summary>
    public FilterConfig Filter { get; set; } = new();

    /// <summary>カラム選択設定</summary>
    public ColumnConfig Columns { get; set; } = new();

    /// <summary>変換設定（カラムキー → 変換設定）</summary>
    public Dictionary<string, TransformationConfig> Transformations { get; set; } = new();

    /// <summary>動的に追加した派生特徴のDSLリスト</summary>
    public FeatureSpecSet? DerivedFeatures { get; set; }

    /// <summary>取り込み外部特徴量の保存参照（派生特徴量の入力になる再生成特徴量の観点を含む）</summary>
    public ImportedFeatureSet? ImportedFeatures { get; set; }

    /// <summary>最大レコード数（-1は無制限、保存しない）</summary>
    [JsonIgnore]
    public int MaxRecords { get; set; } = -1;

    /// <summary>説明</summary>
    public string? Description { get; set; }
}
