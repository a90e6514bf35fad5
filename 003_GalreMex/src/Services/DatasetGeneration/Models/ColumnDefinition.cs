using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Models;

/// <summary>
/// データセットスキーマ上の1列の定義
/// </summary>
public class ColumnDefinition
{
    /// <summary>列名（表示名。レース単位の馬別列は「馬N_」付き）</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>データ型（"numeric" / "categorical" / "string"）</summary>
    public string DataType { get; set; } = "numeric";

    /// <summary>尺度</summary>
    public ScaleType Scale { get; set; }

    /// <summary>カテゴリ型かどうか</summary>
    public bool IsCategorical { get; set; }

    /// <summary>変換方法（設定がなければ <see cref="TransformationType.None"/>）</summary>
    public TransformationType Transformation { get; set; } = TransformationType.None;

    /// <summary>馬番スロット番号（1-18、レース単位の馬別列のみ。それ以外は null）</summary>
    public int? HorseSlot { get; set; }

    /// <summary>ベース列名（馬番展開前の表示名、レース単位の馬別列のみ）</summary>
    public string? BaseColumnName { get; set; }

    /// <summary>値がないときに使う既定値（null なら欠損のまま）</summary>
    public object? DefaultValue { get; set; }
}
