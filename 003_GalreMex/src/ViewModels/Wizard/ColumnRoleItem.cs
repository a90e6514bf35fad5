using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// カラム候補のバインド用モデル。
/// 生カラム（Kind==Raw）・派生カラム（Kind==Derived）・持込カラム（Kind==Imported）を同じListBoxで統合表示するため、
/// 種類（Kind）と派生時の出自メタ情報（DerivedSpec）を持つ。
/// </summary>
public partial class ColumnRoleItem : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _key = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _sourceTable = string.Empty;

    [ObservableProperty]
    private ScaleType _scale;

    [ObservableProperty]
    private bool _isIdentifier;

    /// <summary>
    /// 馬番拡張により展開された派生カラムか
    /// </summary>
    public bool IsExpandedHorseColumn { get; set; }

    /// <summary>
    /// 馬番拡張カラムの馬番スロット
    /// </summary>
    public int HorseSlot { get; set; }

    /// <summary>
    /// 馬番拡張カラムの基本名
    /// </summary>
    public string BaseColumnName { get; set; }

    /// <summary>
    /// 18頭スロット（馬番軸）カラムかどうか。UI の （×18頭） ラベル表示を制御する。
    /// </summary>
    public bool IsHorseBaseColumn
    {
        // Controls the (×18頭) mark appended by DisplayText.
        get; set;
    }

    public bool IsPostRace
    {
        get; set;
    }

    /// <summary>
    /// 馬体重を使用するカラムかどうか
    /// </summary>
    public bool UsesHorseWeight
    {
        get; set;
    }

    /// <summary>
    /// カラムの種類（生カラム / 派生カラム / 持込カラム）
    /// </summary>
    public ColumnItemKind Kind { get; set; }

    /// <summary>
    /// 派生カラムの出自メタ情報（Kind==Derived の時のみ設定される）。
    /// </summary>
    public GalreMex.Services.DatasetGeneration.DerivedFeatures.DerivedFeatureSpec? DerivedSpec { get; set; }

    /// <summary>
    /// 持込カラムの定義参照（Kind==Imported の時のみ設定される）。
    /// </summary>
    public GalreMex.Services.DatasetGeneration.ImportedFeatures.ImportedFeatureDefinition? ImportedDefinition { get; set; }

    /// <summary>
    /// 画面表示用の尺度水準（日本語）。
    /// </summary>
    public string ScaleDisplayText => Scale switch
    {
        ScaleType.Nominal => "名義",
        ScaleType.Ordinal => "順序",
        ScaleType.Interval => "間隔",
        ScaleType.Ratio => "比例",
        _ => "不明"
    };

    /// <summary>
    /// ソーステーブル名の表示名。
    /// </summary>
    public string SourceTableDisplay => SourceTable switch
    {
        "RA" => "RA",
        "SE" => "SE",
        _ => SourceTable ?? ""
    };

    /// <summary>
    /// 表示用テキスト。
    /// Raw:     [SE] NAME [比例] (×18頭 任意)
    /// Derived: [派生] NAME [比例]
    /// Imported: [持込] NAME [比例] (0行の場合は (未投入))
    /// </summary>
    public string DisplayText
    {
        get
        {
            // Derived and imported items always get their own tag; the source table prefix applies
            // only to the remaining kinds, and an empty table gives no prefix.
            var prefix = Kind == ColumnItemKind.Derived
                ? "[派生] "
                : Kind == ColumnItemKind.Imported
                    ? "[持込] "
                    : string.IsNullOrEmpty(SourceTableDisplay) ? "" : $"[{SourceTableDisplay}] ";
            var horseMark = IsHorseBaseColumn ? " (×18頭)" : "";

            // 持込で0行なら未投入の印を付ける
            var importedMark = "";
            if (Kind == ColumnItemKind.Imported)
            {
                // Only an explicit zero marks the column as not loaded; a null definition or null
                // RowCount adds no mark.
                if (ImportedDefinition?.RowCount == 0)
                    importedMark = " (未投入)";
            }

            // Example: a Raw SE ratio column on the horse axis named X renders as "[SE] X [比例]
            // (×18頭)".
            return $"{prefix}{Name} [{ScaleDisplayText}]{horseMark}{importedMark}";
        }
    }

    /// <summary>
    /// このカラムが依存するソースカラム名群。
    /// </summary>
    public string[] SourceColumns { get; set; } = Array.Empty<string>();
}
