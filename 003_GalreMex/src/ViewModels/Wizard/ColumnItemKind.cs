namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// 特徴量選択リストに並ぶ項目の種別。
/// <list type="bullet">
/// <item><see cref="Basic"/>: 基本特徴量（OaiData生列）。</item>
/// <item><see cref="Derived"/>: 導出特徴量（DF_*）。</item>
/// <item><see cref="Imported"/>: 追加特徴量（IF_*）。</item>
/// </list>
/// </summary>
public enum ColumnItemKind
{
    /// <summary>基本特徴量（OaiData生列）</summary>
    Basic = 0,

    /// <summary>導出特徴量（DF_*）</summary>
    Derived = 1,

    /// <summary>追加特徴量（IF_*）</summary>
    Imported = 2,
}
