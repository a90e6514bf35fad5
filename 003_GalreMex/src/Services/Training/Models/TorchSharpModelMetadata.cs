/*
 * Stores a TorchSharp network's shape and training settings, plus per-column embedding tables that
 * map category strings to indices.
 */
namespace GalreMex.Services.Training.Models;

public class TorchSharpModelMetadata
{
    public int InputSize { get; set; }
    public int OutputSize { get; set; }

    public List<int> HiddenLayers { get; set; } = [];

    public string ActivationFunction { get; set; } = "ReLU";

    public double DropoutRate { get; set; }
    public double LearningRate { get; set; }
    public int Epochs { get; set; }
    public int BatchSize { get; set; }
    public double WeightDecay { get; set; }

    public bool HasEmbedding { get; set; }
    public List<EmbeddingLayerConfig>? EmbeddingConfigs { get; set; }
}

public class EmbeddingLayerConfig
{
    public string ColumnName { get; set; } = string.Empty;
    public int NumCategories { get; set; }
    public int EmbeddingDim { get; set; }
    /// <summary>
    /// Maps each category value of ColumnName to its index in the embedding table, whose size is
    /// given by NumCategories and EmbeddingDim.
    /// </summary>
    public Dictionary<string, int> CategoryToIndex { get; set; } = [];
}
