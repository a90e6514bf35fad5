using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// TorchSharp 形式で保存されたモデルの読み込み
/// </summary>
public interface ITorchSharpModelLoader
{
    /// <summary>
    /// 通常の MLP モデルを読み込む
    /// </summary>
    /// <param name="modelDirectory">torchsharp ディレクトリ</param>
    Task<ITransformer> LoadAsync(string modelDirectory);

    /// <summary>
    /// Embedding 層付きモデルを読み込む
    /// </summary>
    /// <param name="modelDirectory">torchsharp ディレクトリ</param>
    Task<ITransformer> LoadWithEmbeddingAsync(string modelDirectory);

    /// <summary>
    /// Embedding 層付きモデルとして保存されているか
    /// </summary>
    /// <param name="modelDirectory">torchsharp ディレクトリ</param>
    bool HasEmbedding(string modelDirectory);

    /// <summary>
    /// モデルと一緒に保存された変換統計を読み込む。無ければ null。
    /// </summary>
    /// <param name="modelDirectory">torchsharp ディレクトリ</param>
    TransformationStats? LoadTransformationStats(string modelDirectory);
}
