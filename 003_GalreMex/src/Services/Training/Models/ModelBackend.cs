namespace GalreMex.Services.Training.Models;

/// <summary>
/// 学習済みモデルの実行基盤
/// </summary>
public enum ModelBackend
{
    /// <summary>
    /// ML.NET（model.zip 形式）
    /// </summary>
    MLNet,

    /// <summary>
    /// TorchSharp（torchsharp ディレクトリ形式）
    /// </summary>
    TorchSharp
}
