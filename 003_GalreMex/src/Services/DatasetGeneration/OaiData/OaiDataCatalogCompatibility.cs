/*
 * Recomputes a dataset's catalog version from the derived and imported feature specs stored in its
 * metadata. Returns one shared regeneration message when the stored version is blank or differs,
 * and null when they match.
 */
using GalreMex.Services.DatasetGeneration.Catalog;

namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// .oaidata のスキーマバージョンとカタログバージョンの整合性を確認する。
/// 学習・推論・データビューで共通のエラーメッセージを提供する。
/// </summary>
public static class OaiDataCatalogCompatibility
{
    private const string RegenerationMessage = "この学習データは現在の特徴量計算と互換性がありません。学習データを再生成してください。";

    /// <summary>
    /// メタデータのカタログバージョンが現在のカタログと一致するか確認する。
    /// 非互換の場合はエラーメッセージを返し、互換の場合は null を返す。
    /// </summary>
    public static string? GetError(OaiDataMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        if (string.IsNullOrWhiteSpace(metadata.CatalogVersion))
        {
            return RegenerationMessage;
        }

        var expected = FeatureCatalog.ComputeCatalogVersion(metadata.DerivedFeatures, metadata.ImportedFeatures);
        // The comparison is ordinal, so any difference in case or characters counts as
        // incompatible.
        if (!string.Equals(metadata.CatalogVersion, expected, StringComparison.Ordinal))
        {
            return RegenerationMessage;
        }

        return null;
    }
}
