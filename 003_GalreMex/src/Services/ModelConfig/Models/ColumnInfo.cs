/*
 * Describes one dataset column as read from the schema, plus a template type for a column repeated
 * once per horse number. ColumnInfo.Key is the only computed member: it returns an explicitly set
 * key or derives one from SourceColumns and Name, so callers can read Key on any instance even
 * when no key was given. ExpandedHorseColumnDefinition holds the settings shared by every slot of
 * a repeated column, including a Description format text whose {0} stands for the horse number and
 * a DefaultValue of 0 for missing data.
 */
namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// スキーマから取得するカラム情報
/// </summary>
public class ColumnInfo
{
    /// <summary>
    /// Backing store for Key; null means no key was set, so the getter derives one instead.
    /// </summary>
    private string? _key;

    /// <summary>一意のキー（未設定時は先頭のソースカラム、なければ表示名）</summary>
    public string Key
    {
        // Derived on every read, so later changes to SourceColumns or Name change the key. With no
        // key set, SourceColumns ["A","B"] gives "A", and an empty array gives Name.
        get => _key ?? (SourceColumns.Length == 0 ? Name : SourceColumns[0]);
        // Assigning null clears the explicit key and brings back the derived one.
        set => _key = value;
    }

    /// <summary>表示名</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>説明</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>ソーステーブル名</summary>
    public string SourceTable { get; set; } = string.Empty;

    /// <summary>元データの結合元フィール列（1:1カラムは長さ1）</summary>
    public string[] SourceColumns { get; set; } = System.Array.Empty<string>();

    /// <summary>尺度（第1次分類）</summary>
    public ScaleType Scale { get; set; }

    /// <summary>カテゴリ型かどうか（後方互換性のため保持）</summary>
    public bool IsCategorical { get; set; }

    /// <summary>データ型（JSON定義から取得）</summary>
    public string DataType { get; set; } = "numeric";

    /// <summary>デフォルトの役割</summary>
    public ColumnRole DefaultRole { get; set; } = ColumnRole.Feature;

    /// <summary>推奨変換方法</summary>
    public TransformationType RecommendedTransformation { get; set; }

    /// <summary>サンプル値</summary>
    public string SampleValue { get; set; } = string.Empty;

    /// <summary>提供カテゴリ（JSON定義から取得）</summary>
    public ColumnCategory Category { get; set; }

    #region 派生カラム情報

    /// <summary>派生カラムかどうか（複数ソースからの連結値）</summary>
    public bool IsDerived { get; set; }

    #endregion

    #region 馬番号可変枠カラム情報

    /// <summary>馬番号可変枠カラム展開カラムかどうか</summary>
    public bool IsExpandedHorseColumn { get; set; }

    /// <summary>馬番スロット番号（1-18、展開カラムの場合のみ）</summary>
    public int HorseSlot { get; set; }

    /// <summary>ベースカラム名（展開前のカラム名、展開カラムの場合のみ）</summary>
    public string? BaseColumnName { get; set; }

    #endregion

    #region ポストレースカラム情報

    /// <summary>ポストレースカラムかどうか（予測時には利用できない、分析用）</summary>
    public bool IsPostRace { get; set; }

    #endregion


}

/// <summary>
/// 馬番号可変枠カラムの定義
/// </summary>
public class ExpandedHorseColumnDefinition
{
    /// <summary>ベースカラム名（例: "UmaBanBa01"）</summary>
    public string BaseName { get; set; } = string.Empty;

    /// <summary>説明（{0}は馬番号に置換）</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>結合元のデータベースフィールド配列（1:1カラムは長さ1）</summary>
    public string[] SourceColumns { get; set; } = System.Array.Empty<string>();

    /// <summary>尺度</summary>
    public ScaleType Scale { get; set; }

    /// <summary>カテゴリ型かどうか</summary>
    public bool IsCategorical { get; set; }

    /// <summary>データ型（"numeric" または "categorical"）</summary>
    public string DataType { get; set; } = "numeric";

    /// <summary>デフォルト値（欠損時に使用）</summary>
    public object DefaultValue { get; set; } = 0;

    /// <summary>推奨変換方法</summary>
    public TransformationType RecommendedTransformation { get; set; }
}
