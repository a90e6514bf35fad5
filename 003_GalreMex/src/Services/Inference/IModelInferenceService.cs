using GalreMex.Infrastructure;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// 保存済みモデルを読み込み、レースの特徴量でスコアを出す
/// </summary>
public interface IModelInferenceService
{
    /// <summary>モデルを読み込む（モデル名でキャッシュ）</summary>
    Task<Result<LoadedModel>> LoadModelAsync(SavedModelInfo modelInfo);

    /// <summary>1レース分の特徴量で推論する</summary>
    InferenceResult RunInference(LoadedModel loadedModel, float[][] features, int[] umabans);

    /// <summary>読込済みモデルのキャッシュを消す</summary>
    void ClearCache();
}
