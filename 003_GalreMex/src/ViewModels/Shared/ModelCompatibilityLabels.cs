namespace GalreMex.ViewModels.Shared;

/// <summary>
/// モデルの互換性（モデル定義ごとの特徴量リスト指紋）に関連するラベル定数
/// </summary>
public static class ModelCompatibilityLabels
{
    /// <summary>カタログ上で互換性のないモデルに表示するラベル</summary>
    public const string CatalogIncompatible = "互換性なし (要再学習)";
}
