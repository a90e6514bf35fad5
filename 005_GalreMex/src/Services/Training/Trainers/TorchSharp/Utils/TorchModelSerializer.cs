/*
 * Saves and restores TorchSharp MLP transformers, plain or with categorical embedding layers, as a
 * directory. The directory holds weights in model.pt, shape and settings in architecture.json, and
 * optionally transformation statistics in transformations.json. Save writes the weights and JSON
 * side by side. Load and LoadWithEmbedding read the JSON first, rebuild a model of the same shape,
 * load the weights into it and wrap it in a new transformer. IsTorchSharpModel and HasEmbedding
 * inspect a directory without building a model, and CreateMetadata copies shape and
 * hyperparameters into a TorchSharpModelMetadata.
 */
using System.Text.Json;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Training;
using TorchSharp;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// TorchSharpモデルのシリアライズ
/// </summary>
public static class TorchModelSerializer
{
    /// <summary>
    /// These three file names are shared by the writers and readers below. IsTorchSharpModel
    /// requires the first two; the third is optional.
    /// </summary>
    private const string ModelFileName = "model.pt";
    private const string ArchitectureFileName = "architecture.json";
    private const string TransformationsFileName = "transformations.json";

    /// <summary>
    /// One option set is used for every write and read, so names are camel-case on both ends.
    /// HasEmbedding relies on this when it looks for the literal keys hasEmbedding and
    /// embeddingConfigs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// TorchSharpTransformerを保存
    /// </summary>
    public static void Save(TorchSharpTransformer transformer, string modelDirectory, TransformationStats? transformationStats = null)
    {
        // The TorchSharp work here runs inside the scope from TorchCpuThreadScope.Enter, which is
        // disposed when the method returns.
        using var scope = TorchCpuThreadScope.Enter();
        // Creates the directory if it is missing. Files with the same names that already exist are
        // overwritten.
        Directory.CreateDirectory(modelDirectory);

        var modelPath = Path.Combine(modelDirectory, ModelFileName);
        transformer.Model.save(modelPath);

        // Activation and DropoutRate fall back to ReLU and 0.2 when the hyperparameters lack them,
        // the same defaults CreateMetadata uses. The whole dictionary is stored too, so Load can
        // hand it back to the new transformer.
        var architectureInfo = new TorchModelArchitectureInfo
        {
            InputSize = transformer.Model.InputSize,
            HiddenSizes = transformer.Model.HiddenSizes.ToList(),
            OutputSize = transformer.Model.OutputSize,
            TaskType = transformer.TaskType.ToString(),
            Activation = transformer.Hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU",
            DropoutRate = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("DropoutRate", 0.2)),
            Hyperparameters = transformer.Hyperparameters
        };

        var architecturePath = Path.Combine(modelDirectory, ArchitectureFileName);
        var architectureJson = JsonSerializer.Serialize(architectureInfo, JsonOptions);
        File.WriteAllText(architecturePath, architectureJson);

        // 変換統計を保存（ONNXエクスポート用）
        if (transformationStats is not null)
        {
            // Written only when stats are supplied; LoadTransformationStats returns null when this
            // file is absent.
            var transformationsPath = Path.Combine(modelDirectory, TransformationsFileName);
            var transformationsJson = JsonSerializer.Serialize(transformationStats, JsonOptions);
            File.WriteAllText(transformationsPath, transformationsJson);
        }
    }

    /// <summary>
    /// 変換統計を読み込む
    /// </summary>
    public static TransformationStats? LoadTransformationStats(string modelDirectory)
    {
        var path = Path.Combine(modelDirectory, TransformationsFileName);
        // A missing file is the normal case for models saved without stats, so null is returned
        // instead of an error. A file holding JSON null also yields null.
        if (!File.Exists(path))
        {
            return null;
        }

        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<TransformationStats>(json, JsonOptions);
    }

    /// <summary>
    /// TorchSharpTransformerを読み込み
    /// </summary>
    public static TorchSharpTransformer Load(string modelDirectory)
    {
        using var scope = TorchCpuThreadScope.Enter();

        var architecturePath = Path.Combine(modelDirectory, ArchitectureFileName);
        var architectureJson = File.ReadAllText(architecturePath);
        // Deserialize returns null for a JSON literal null, which is turned into an exception
        // here. A missing file or malformed JSON throws from the calls themselves.
        var architectureInfo = JsonSerializer.Deserialize<TorchModelArchitectureInfo>(architectureJson, JsonOptions) ??
            throw new InvalidOperationException("Failed to deserialize architecture info.");

        // load fills the parameters of an existing module. The module must therefore be built with
        // exactly the saved input, hidden and output sizes before model.pt is read into it.
        var model = new MlpModel(
            architectureInfo.InputSize,
            [.. architectureInfo.HiddenSizes],
            architectureInfo.OutputSize,
            architectureInfo.DropoutRate,
            architectureInfo.Activation);

        var modelPath = Path.Combine(modelDirectory, ModelFileName);
        model.load(modelPath);

        // Enum.Parse throws for a name that is not a TaskType member, such as an empty string from
        // a file that lacks the property.
        var taskType = Enum.Parse<Services.Training.Models.TaskType>(architectureInfo.TaskType);

        // The column names are fixed to Features and Label; they are not read from the saved
        // files.
        return new TorchSharpTransformer(model, architectureInfo.Hyperparameters, "Features", "Label", taskType);
    }

    /// <summary>
    /// モデルメタデータを作成
    /// </summary>
    public static TorchSharpModelMetadata CreateMetadata(TorchSharpTransformer transformer)
    {
        // LearningRate, Epochs, BatchSize and WeightDecay default to 0.001, 50, 64 and 0.0001 when
        // absent. Any value that is present goes through Convert, which throws if it can't become
        // the target type.
        return new TorchSharpModelMetadata
        {
            InputSize = transformer.Model.InputSize,
            OutputSize = transformer.Model.OutputSize,
            HiddenLayers = transformer.Model.HiddenSizes.ToList(),
            ActivationFunction = transformer.Hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU",
            DropoutRate = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("DropoutRate", 0.2)),
            LearningRate = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("LearningRate", 0.001)),
            Epochs = Convert.ToInt32(transformer.Hyperparameters.GetValueOrDefault("Epochs", 50)),
            BatchSize = Convert.ToInt32(transformer.Hyperparameters.GetValueOrDefault("BatchSize", 64)),
            WeightDecay = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("WeightDecay", 0.0001))
        };
    }

    /// <summary>
    /// モデルディレクトリがTorchSharpモデルかどうかを判定
    /// </summary>
    public static bool IsTorchSharpModel(string modelDirectory)
    {
        if (!Directory.Exists(modelDirectory))
        {
            return false;
        }

        var modelPath = Path.Combine(modelDirectory, ModelFileName);
        var architecturePath = Path.Combine(modelDirectory, ArchitectureFileName);

        // True only when both model.pt and architecture.json exist; transformations.json is not
        // required.
        return File.Exists(modelPath) && File.Exists(architecturePath);
    }

    /// <summary>
    /// TorchSharpWithEmbeddingTransformerを保存
    /// </summary>
    public static void Save(TorchSharpWithEmbeddingTransformer transformer, string modelDirectory, TransformationStats? transformationStats = null)
    {
        using var scope = TorchCpuThreadScope.Enter();
        Directory.CreateDirectory(modelDirectory);

        var modelPath = Path.Combine(modelDirectory, ModelFileName);
        transformer.Model.save(modelPath);

        // Same layout as the plain Save, with additions. It adds the numeric and total input sizes
        // and each embedding config with its FeatureIndex. It also sets HasEmbedding to true so
        // HasEmbedding(string) can tell the two formats apart.
        var architectureInfo = new TorchModelWithEmbeddingArchitectureInfo
        {
            NumericInputSize = transformer.Model.NumericInputSize,
            TotalInputSize = transformer.Model.TotalInputSize,
            HiddenSizes = transformer.Model.HiddenSizes.ToList(),
            OutputSize = transformer.Model.OutputSize,
            TaskType = transformer.TaskType.ToString(),
            Activation = transformer.Hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU",
            DropoutRate = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("DropoutRate", 0.2)),
            Hyperparameters = transformer.Hyperparameters,
            HasEmbedding = true,
            EmbeddingConfigs = [.. transformer.EmbeddingConfigs.Select(c => new EmbeddingConfigInfo
            {
                ColumnName = c.ColumnName,
                NumCategories = c.NumCategories,
                EmbeddingDim = c.EmbeddingDim,
                CategoryToIndex = c.CategoryToIndex,
                FeatureIndex = c.FeatureIndex
            })]
        };

        var architecturePath = Path.Combine(modelDirectory, ArchitectureFileName);
        var architectureJson = JsonSerializer.Serialize(architectureInfo, JsonOptions);
        File.WriteAllText(architecturePath, architectureJson);

        // 変換統計を保存（ONNXエクスポート用）
        if (transformationStats is not null)
        {
            var transformationsPath = Path.Combine(modelDirectory, TransformationsFileName);
            var transformationsJson = JsonSerializer.Serialize(transformationStats, JsonOptions);
            File.WriteAllText(transformationsPath, transformationsJson);
        }
    }

    /// <summary>
    /// TorchSharpWithEmbeddingTransformerを読み込み
    /// </summary>
    public static TorchSharpWithEmbeddingTransformer LoadWithEmbedding(string modelDirectory)
    {
        using var scope = TorchCpuThreadScope.Enter();

        var architecturePath = Path.Combine(modelDirectory, ArchitectureFileName);
        var architectureJson = File.ReadAllText(architecturePath);
        var architectureInfo = JsonSerializer.Deserialize<TorchModelWithEmbeddingArchitectureInfo>(architectureJson, JsonOptions) ??
            throw new InvalidOperationException("Failed to deserialize architecture info.");

        // Configs are rebuilt in saved order and given to both the model and the transformer. Each
        // column therefore keeps the category indices and feature position it had when saved.
        var embeddingConfigs = architectureInfo.EmbeddingConfigs.Select(c => new Training.EmbeddingConfig
        {
            ColumnName = c.ColumnName,
            NumCategories = c.NumCategories,
            EmbeddingDim = c.EmbeddingDim,
            CategoryToIndex = c.CategoryToIndex,
            FeatureIndex = c.FeatureIndex
        }).ToList();

        // As in Load, the module is built with the saved shape first so that load at the next step
        // finds matching parameters.
        var model = new MlpWithEmbeddingModel(
            architectureInfo.NumericInputSize,
            embeddingConfigs,
            [.. architectureInfo.HiddenSizes],
            architectureInfo.OutputSize,
            architectureInfo.DropoutRate,
            architectureInfo.Activation);

        var modelPath = Path.Combine(modelDirectory, ModelFileName);
        model.load(modelPath);

        var taskType = Enum.Parse<Services.Training.Models.TaskType>(architectureInfo.TaskType);

        // Same fixed Features and Label column names as Load; the rebuilt configs go to the
        // transformer as well.
        return new TorchSharpWithEmbeddingTransformer(model, architectureInfo.Hyperparameters, "Features", "Label", taskType, embeddingConfigs);
    }

    /// <summary>
    /// モデルメタデータを作成（Embedding付き）
    /// </summary>
    public static TorchSharpModelMetadata CreateMetadata(TorchSharpWithEmbeddingTransformer transformer)
    {
        // InputSize reports TotalInputSize, the size that includes the embeddings. The per-column
        // configs carry names, counts, sizes and index maps but not FeatureIndex.
        return new TorchSharpModelMetadata
        {
            InputSize = transformer.Model.TotalInputSize,
            OutputSize = transformer.Model.OutputSize,
            HiddenLayers = transformer.Model.HiddenSizes.ToList(),
            ActivationFunction = transformer.Hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU",
            DropoutRate = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("DropoutRate", 0.2)),
            LearningRate = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("LearningRate", 0.001)),
            Epochs = Convert.ToInt32(transformer.Hyperparameters.GetValueOrDefault("Epochs", 50)),
            BatchSize = Convert.ToInt32(transformer.Hyperparameters.GetValueOrDefault("BatchSize", 64)),
            WeightDecay = Convert.ToDouble(transformer.Hyperparameters.GetValueOrDefault("WeightDecay", 0.0001)),
            HasEmbedding = true,
            EmbeddingConfigs = [.. transformer.EmbeddingConfigs.Select(c => new EmbeddingLayerConfig
            {
                ColumnName = c.ColumnName,
                NumCategories = c.NumCategories,
                EmbeddingDim = c.EmbeddingDim,
                CategoryToIndex = c.CategoryToIndex
            })]
        };
    }

    /// <summary>
    /// モデルがEmbedding付きかどうかを判定
    /// </summary>
    public static bool HasEmbedding(string modelDirectory)
    {
        // A directory without both model.pt and architecture.json counts as having no embedding.
        if (!IsTorchSharpModel(modelDirectory))
        {
            return false;
        }

        // Any read or parse failure ends in false. This includes a hasEmbedding value that isn't a
        // JSON boolean, since GetBoolean throws on it.
        try
        {
            var architecturePath = Path.Combine(modelDirectory, ArchitectureFileName);
            var architectureJson = File.ReadAllText(architecturePath);
            using var doc = JsonDocument.Parse(architectureJson);

            // 新形式: hasEmbedding プロパティ
            if (doc.RootElement.TryGetProperty("hasEmbedding", out var hasEmbeddingElement))
            {
                // An explicit hasEmbedding value wins. Otherwise the presence of an
                // embeddingConfigs key decides, so files from the plain Save, which write neither
                // key, give false.
                return hasEmbeddingElement.GetBoolean();
            }

            // 旧形式フォールバック: embeddingConfigs の存在で判定
            return doc.RootElement.TryGetProperty("embeddingConfigs", out _);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// アーキテクチャ情報（JSON保存用）
/// </summary>
internal class TorchModelArchitectureInfo
{
    public int InputSize { get; set; }
    public List<int> HiddenSizes { get; set; } = [];
    public int OutputSize { get; set; }
    public double DropoutRate { get; set; }
    public string TaskType { get; set; } = string.Empty;
    public string Activation { get; set; } = "ReLU";
    /// <summary>
    /// Typed as object, so after deserialization the values come back as JsonElement instead of
    /// their original number or string types.
    /// </summary>
    public Dictionary<string, object> Hyperparameters { get; set; } = [];
}

/// <summary>
/// Embedding付きアーキテクチャ情報（JSON保存用）
/// </summary>
internal class TorchModelWithEmbeddingArchitectureInfo
{
    public int NumericInputSize { get; set; }
    public int TotalInputSize { get; set; }
    public List<int> HiddenSizes { get; set; } = [];
    public int OutputSize { get; set; }
    public double DropoutRate { get; set; }
    public string TaskType { get; set; } = string.Empty;
    public string Activation { get; set; } = "ReLU";
    public Dictionary<string, object> Hyperparameters { get; set; } = [];
    public List<EmbeddingConfigInfo> EmbeddingConfigs { get; set; } = [];
    /// <summary>
    /// Written as hasEmbedding under the camel-case policy, which is the key HasEmbedding(string)
    /// checks first.
    /// </summary>
    public bool HasEmbedding { get; set; }
}

/// <summary>
/// Embedding設定情報（JSON保存用）
/// </summary>
internal class EmbeddingConfigInfo
{
    public string ColumnName { get; set; } = string.Empty;
    public int NumCategories { get; set; }
    public int EmbeddingDim { get; set; }
    public Dictionary<string, int> CategoryToIndex { get; set; } = [];
    /// <summary>
    /// Kept in the JSON so a reloaded model gets the same feature positions that AddColumn
    /// assigned.
    /// </summary>
    public int FeatureIndex { get; set; }
}
