/*
 * Adapts TorchModelSerializer to ITorchSharpModelLoader. Both loads run the synchronous
 * deserializer on a thread-pool task, so exceptions surface when the task is awaited. The
 * embedding check and the stats read run synchronously on the caller's thread.
 */
using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// TorchSharpモデルローダー
/// </summary>
public sealed class TorchSharpModelLoader : ITorchSharpModelLoader
{
    /// <inheritdoc />
    public Task<ITransformer> LoadAsync(string modelDirectory)
    {
        // TorchSharpのLoad操作はCPUバウンドなので、Task.Runで実行
        return Task.Run<ITransformer>(() => TorchModelSerializer.Load(modelDirectory));
    }

    /// <inheritdoc />
    public Task<ITransformer> LoadWithEmbeddingAsync(string modelDirectory)
    {
        // TorchSharpのLoad操作はCPUバウンドなので、Task.Runで実行
        return Task.Run<ITransformer>(() => TorchModelSerializer.LoadWithEmbedding(modelDirectory));
    }

    /// <inheritdoc />
    public bool HasEmbedding(string modelDirectory)
    {
        // Reads architecture.json to tell which load method fits a directory; returns false for
        // missing or unreadable files.
        return TorchModelSerializer.HasEmbedding(modelDirectory);
    }

    /// <inheritdoc />
    public TransformationStats? LoadTransformationStats(string modelDirectory)
    {
        return TorchModelSerializer.LoadTransformationStats(modelDirectory);
    }
}
