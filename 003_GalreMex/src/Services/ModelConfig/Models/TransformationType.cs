namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 特徴量の変換方法
/// </summary>
/// <remarks>
/// 並び順は変換方法の選択肢 (<c>Enum.GetValues</c>) の表示順になる。
/// 設定ファイル・変換統計には名前で保存されるため、名前を変えないこと。
/// </remarks>
public enum TransformationType
{
    /// <summary>変換なし（そのまま）</summary>
    None,

    /// <summary>標準化（平均0・標準偏差1）</summary>
    Standardization,

    /// <summary>正規化（最小0・最大1）</summary>
    Normalization,

    /// <summary>対数変換</summary>
    Log,

    /// <summary>ビン分割</summary>
    Binning,

    /// <summary>ワンホットエンコーディング（カテゴリ）</summary>
    OneHot,

    /// <summary>ハッシュによるワンホットエンコーディング（カテゴリ）</summary>
    OneHotHash,

    /// <summary>ラベルエンコーディング（カテゴリ）</summary>
    Label,

    /// <summary>ターゲット平均値エンコーディング（カテゴリ）</summary>
    Target,
}
