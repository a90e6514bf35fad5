using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// ML.NET の model.zip ではなく独自形式（TorchSharp）で保存する学習済みモデル
/// </summary>
public interface ISerializableTransformer
{
    /// <summary>
    /// 指定ディレクトリにモデルを保存する
    /// </summary>
    /// <param name="outputDirectory">保存先ディレクトリ</param>
    /// <param name="transformationStats">学習時の変換統計（推論時の変換に使用）</param>
    Task SaveAsync(string outputDirectory, TransformationStats? transformationStats);

    /// <summary>
    /// メタデータ（metadata.json に保存する TorchSharp 情報）を作成する
    /// </summary>
    TorchSharpModelMetadata CreateMetadata();
}
