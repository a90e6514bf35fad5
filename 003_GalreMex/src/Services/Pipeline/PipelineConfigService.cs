/*
 * Reads, writes and checks pipeline settings stored as JSON. A single set of serializer options,
 * built in the constructor, gives camelCase names, indented output, string enum values and omitted
 * null properties. Parse and Serialize both use these options, so a file written by SaveAsync
 * reads back through LoadAsync. LoadAsync checks the path and passes the text to Parse, while
 * SaveAsync stamps timestamps before serializing. Validate never throws: it collects messages from
 * the name check and from the split, label and training checks, looking each ID up in the injected
 * registries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalreMex.Services.Pipeline.Models;
using GalreMex.Services.Training.Labeling;
using GalreMex.Services.Training.Splitting;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Pipeline;

/// <summary>
/// パイプライン設定の管理サービス
/// </summary>
public class PipelineConfigService : IPipelineConfigService
{
    private readonly ITrainerRegistry _trainerRegistry;
    private readonly ISplitterRegistry _splitterRegistry;
    private readonly ILabelerRegistry _labelerRegistry;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public PipelineConfigService(
        ITrainerRegistry trainerRegistry,
        ISplitterRegistry splitterRegistry,
        ILabelerRegistry labelerRegistry)
    {
        _trainerRegistry = trainerRegistry;
        _splitterRegistry = splitterRegistry;
        _labelerRegistry = labelerRegistry;

        // Deserialization matches properties by these camelCase names, which System.Text.Json
        // compares case-sensitively by default. A file with PascalCase keys therefore leaves those
        // properties at their defaults.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// <inheritdoc/>
    public async Task<PipelineConfig> LoadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("ファイルパスを指定してください。", nameof(filePath));
        }

        // Checking first means a missing file gives FileNotFoundException with the path; other
        // read errors still come from ReadAllTextAsync.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"設定ファイルが見つかりません: {filePath}");
        }

        var json = await File.ReadAllTextAsync(filePath, cancellationToken);
        return Parse(json);
    }

    /// <inheritdoc/>
    public async Task SaveAsync(
        PipelineConfig config,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("ファイルパスを指定してください。", nameof(filePath));
        }

        // Builds a copy instead of changing the caller's object. CreatedAt keeps an existing value
        // or is set to now, and UpdatedAt is always now, both in local time. Split, Label and
        // Training are the same object references, not copies.
        var updatedConfig = new PipelineConfig
        {
            Name = config.Name,
            Version = config.Version,
            Description = config.Description,
            CreatedAt = config.CreatedAt ?? DateTime.Now,
            UpdatedAt = DateTime.Now,
            Split = config.Split,
            Label = config.Label,
            Training = config.Training
        };

        var json = Serialize(updatedConfig);

        // Path.GetDirectoryName returns an empty string for a bare file name, which skips
        // directory creation and writes relative to the current directory.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(filePath, json, cancellationToken);
    }

    /// <inheritdoc/>
    public PipelineConfig Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("JSON文字列を指定してください。", nameof(json));
        }

        // A JSON null literal deserializes to null and is reported as InvalidOperationException.
        // Syntax and type errors arrive as JsonException and are rewrapped with the original as
        // the inner exception, so callers see a single exception type.
        try
        {
            var config = JsonSerializer.Deserialize<PipelineConfig>(json, _jsonOptions);
            return config ?? throw new InvalidOperationException("パース結果がnullです。");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSONのパースに失敗しました: {ex.Message}", ex);
        }
    }

    /// <inheritdoc/>
    public string Serialize(PipelineConfig config, bool indented = true)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        // Only the non-indented case copies the shared options, which leaves the instance used by
        // other calls unchanged.
        var options = indented
            ? _jsonOptions
            : new JsonSerializerOptions(_jsonOptions) { WriteIndented = false };

        return JsonSerializer.Serialize(config, options);
    }

    /// <inheritdoc/>
    public IReadOnlyList<string> Validate(PipelineConfig config)
    {
        var errors = new List<string>();

        // A null config returns a single message. Otherwise every section is checked, so all
        // problems are reported together, and an empty list means the config is valid.
        if (config == null)
        {
            errors.Add("設定がnullです。");
            return errors;
        }

        if (string.IsNullOrWhiteSpace(config.Name))
        {
            errors.Add("パイプライン名が指定されていません。");
        }

        ValidateSplitConfig(config.Split, errors);
        ValidateLabelConfig(config.Label, errors);
        ValidateTrainingConfig(config.Training, errors);

        return errors;
    }

    private void ValidateSplitConfig(SplitConfig split, List<string> errors)
    {
        if (split == null)
        {
            errors.Add("Split設定が指定されていません。");
            return;
        }

        if (string.IsNullOrWhiteSpace(split.SplitterId))
        {
            errors.Add("SplitterIdが指定されていません。");
        }
        else if (_splitterRegistry.GetById(split.SplitterId) == null)
        {
            errors.Add($"Splitter '{split.SplitterId}' が見つかりません。");
        }

        // The ratio checks do not stop early, so one bad value can add more than one message. For
        // example, TrainRatio 0.8 with ValidationRatio 0.25 passes both range checks but fails the
        // sum check at 1.05. TestRatio is not checked.
        if (split.TrainRatio <= 0 || split.TrainRatio >= 1)
        {
            errors.Add($"TrainRatioは0より大きく1未満である必要があります。現在値: {split.TrainRatio}");
        }

        if (split.ValidationRatio < 0 || split.ValidationRatio >= 1)
        {
            errors.Add($"ValidationRatioは0以上1未満である必要があります。現在値: {split.ValidationRatio}");
        }

        if (split.TrainRatio + split.ValidationRatio >= 1)
        {
            errors.Add($"TrainRatio + ValidationRatioの合計は1.0未満である必要があります。現在値: {split.TrainRatio + split.ValidationRatio}");
        }
    }

    private void ValidateLabelConfig(LabelConfig label, List<string> errors)
    {
        if (label == null)
        {
            errors.Add("Label設定が指定されていません。");
            return;
        }

        // Returns early so that a blank ID is not also looked up in the registry.
        if (string.IsNullOrWhiteSpace(label.LabelerId))
        {
            errors.Add("LabelerIdが指定されていません。");
            return;
        }

        if (_labelerRegistry.GetById(label.LabelerId) == null)
        {
            errors.Add($"Labeler '{label.LabelerId}' が見つかりません。");
        }
    }

    private void ValidateTrainingConfig(TrainingConfig training, List<string> errors)
    {
        if (training == null)
        {
            errors.Add("Training設定が指定されていません。");
            return;
        }

        if (string.IsNullOrWhiteSpace(training.TrainerId))
        {
            errors.Add("TrainerIdが指定されていません。");
        }
        else if (_trainerRegistry.GetById(training.TrainerId) == null)
        {
            errors.Add($"Trainer '{training.TrainerId}' が見つかりません。");
        }

        // A Seed of 0 is accepted, and a null Seed or MaxIterations skips its check.
        if (training.Seed.HasValue && training.Seed.Value < 0)
        {
            errors.Add($"Seedは0以上の値を指定してください。現在値: {training.Seed}");
        }

        if (training.MaxIterations.HasValue && training.MaxIterations.Value <= 0)
        {
            errors.Add($"MaxIterationsは1以上の値を指定してください。現在値: {training.MaxIterations}");
        }
    }
}
