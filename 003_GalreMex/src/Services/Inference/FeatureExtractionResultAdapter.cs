using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.Inference.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// 推論側の dict ベースの特徴量抽出結果を <see cref="IDerivedFeatureRow"/> として公開する
/// アダプター。DB 抽出経路の <see cref="DataRowAdapter"/> の対応品で、
/// 値は <c>null</c> 可のまま整形・参照する。
/// </summary>
public sealed class FeatureExtractionResultAdapter : IDerivedFeatureRow
{
    /// <summary>
    /// The adapter holds a reference, not a copy, so SetDerivedValue changes the caller's Features
    /// dictionary directly.
    /// </summary>
    private readonly FeatureExtractionResult _result;

    /// <summary>
    /// 指定した <see cref="FeatureExtractionResult"/> を読み書きするアダプターを初期化する。
    /// </summary>
    /// <param name="result">特徴量抽出済みのデータ行コンテナ</param>
    public FeatureExtractionResultAdapter(FeatureExtractionResult result)
    {
        _result = result;
    }

    /// <summary>
    /// 指定した列キーに対応する派生特徴量のソース値（生の特徴量値）を取得する。
    /// </summary>
    /// <param name="columnKey">特徴量の列キー</param>
    /// <returns>対応するキーが存在する場合はその値（値がnullの場合もnullを返す）。存在しない場合はnull</returns>
    public object? GetSourceValue(string columnKey)
    {
        // A missing key and a key stored with null both return null; use ContainsSource to tell
        // them apart.
        return _result.Features.TryGetValue(columnKey, out var value) ? value : null;
    }


    /// <summary>
    /// 指定した列キーが現在の特徴量辞書に存在するか確認する。
    /// </summary>
    /// <param name="columnKey">検証する列キー</param>
    /// <returns>キーが辞書に含まれていれば true、それ以外は false</returns>
    public bool ContainsSource(string columnKey)
    {
        return _result.Features.ContainsKey(columnKey);
    }

    /// <summary>
    /// 指定した特徴量IDに派生特徴量の値（double 可）を設定する。
    /// </summary>
    /// <param name="id">派生特徴量の識別子（辞書のキーとなる）</param>
    /// <param name="value">設定する値。nullを指定した場合は辞書にnull値が明示的に格納される</param>
    public void SetDerivedValue(string id, double? value)
    {
        // Indexer assignment overwrites an existing key of the same id, including a source
        // feature, without throwing.
        _result.Features[id] = value;
    }
}
