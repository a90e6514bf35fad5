using System.Text.Json.Serialization;

namespace GalreMex.Services.Pipeline.Models;

/// <summary>
/// パイプライン設定全体のルートオブジェクト
/// </summary>
public class PipelineConfig
{
    /// <summary>
    /// 設定名
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 設定の説明
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// フォーマットバージョン
    /// </summary>
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// 作成日時
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// 更新日時
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// データ分割設定
    /// </summary>
    public SplitConfig Split { get; set; } = new();

    /// <summary>
    /// ラベル生成設定
    /// </summary>
    public LabelConfig Label { get; set; } = new();

    /// <summary>
    /// 学習設定
    /// </summary>
    public TrainingConfig Training { get; set; } = new();
}
