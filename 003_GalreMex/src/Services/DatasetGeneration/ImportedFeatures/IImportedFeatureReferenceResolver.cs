/*
 * Resolves reference values for the given race IDs and kettoNums into one
 * ImportedFeatureReferenceLookup.
 */
namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 外部特徴量の値とセットで使うべき競走成績テーブル側の参照値（枠番・馬体重・単勝オッズ等）を解決するサービスのインターフェース。
/// </summary>
public interface IImportedFeatureReferenceResolver
{
    Task<ImportedFeatureReferenceLookup> ResolveAsync(
        IReadOnlyCollection<string> raceIds,
        IReadOnlyCollection<string> kettoNums
    );
}
