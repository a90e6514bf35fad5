/*
 * Row access for the derived feature engine: source columns are read by key and derived values are
 * written by ID as nullable doubles.
 */
namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 派生特徴量エンジンが入出力に使う行インターフェース。
/// 元列の参照と派生列の書き出しのみを許可し、列挙・新規ディメンション作成は提供しない。
/// </summary>
public interface IDerivedFeatureRow
{
    object? GetSourceValue(string columnKey);

    bool ContainsSource(string columnKey);

    void SetDerivedValue(string id, double? value);
}
