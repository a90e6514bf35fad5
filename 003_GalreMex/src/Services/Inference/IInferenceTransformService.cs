using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// 推論用の特徴量変換サービス
/// 学習時と同じ変換ロジック（ターゲットエンコード、正規化など）を適用し、
/// モデルが期待する数値ベクトルへ変換する。
/// </summary>
public interface IInferenceTransformService
{
    /// <summary>
    /// 取得した特徴量データを変換し、モデル入力用の数値ベクトルに変換する。
    /// </summary>
    /// <param name="rawFeatures">取得した生特徴量データ（カラム名 → 値）</param>
    /// <param name="stats">学習モデルから読み込んだ統計情報（変換ロジック取得用）</param>
    /// <returns>変換後の数値ベクトル</returns>
    float[] TransformToVector(Dictionary<string, object> rawFeatures, TransformationStats stats);

    /// <summary>
    /// 複数レースの特徴量データをバッチ変換する。
    /// </summary>
    /// <param name="rawFeaturesList">取得した生特徴量データのリスト（カラム名 → 値）</param>
    /// <param name="stats">学習モデルから読み込んだ統計情報（変換ロジック取得用）</param>
    /// <returns>変換後の数値ベクトルのリスト</returns>
    float[][] TransformBatch(IReadOnlyList<Dictionary<string, object>> rawFeaturesList, TransformationStats stats);
}
