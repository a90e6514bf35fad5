/*
 * Wraps a trained MlpModel as an ML.NET transformer that scores rows and can persist and restore
 * the network. Transform extracts the feature tensor, runs a forward pass without gradients on the
 * model's own device and dtype, copies the scores to CPU as float32, and pairs them in order with
 * rows read by a cursor over the same input to build TorchPrediction rows, which become the output
 * IDataView. SaveModel writes the weights as model.pt and the sizes and hyperparameters as
 * architecture.json. LoadModel reads both files back, rebuilds the network from the stored sizes
 * and hyperparameters, and loads the weights. SaveAsync and CreateMetadata delegate to
 * TorchModelSerializer; TorchPrediction defines the output row, and TorchModelArchitecture defines
 * the JSON record.
 */
using GalreMex.Services.Training.Trainers.TorchSharp.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Training;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using Microsoft.ML;
using Microsoft.ML.Data;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;
using Serilog;
using System.Text.Json.Serialization;
using TorchSharp;
using IDataView = Microsoft.ML.IDataView;

namespace GalreMex.Services.Training.Trainers.TorchSharp;

/// <summary>
/// TorchSharpのTransformerをラップしたクラス
/// Microsoft.ML.ITransformerインターフェースを実装
/// </summary>
public class TorchSharpTransformer : ITransformer, ICanSaveModel, ISerializableTransformer
{
    /// <summary>
    /// Received from the estimator after training; this transformer holds it from then on, and
    /// SaveModel moves it in place.
    /// </summary>
    private readonly MlpModel _model;
    private readonly Dictionary<string, object> _hyperparameters;
    private readonly string _featureColumnName;
    private readonly string _labelColumnName;
    private readonly TaskType _taskType;
    private readonly TrainingHistory? _trainingHistory;
    private readonly int? _seed;
    private readonly string _trainingDeviceName;

    /// <summary>
    /// TorchSharpModel取得
    /// </summary>
    public MlpModel Model => _model;

    /// <summary>
    /// ハイパーパラメータ取得
    /// </summary>
    public Dictionary<string, object> Hyperparameters => _hyperparameters;

    /// <summary>
    /// タスクタイプ取得
    /// </summary>
    public TaskType TaskType => _taskType;

    /// <summary>
    /// トレーニング履歴取得
    /// </summary>
    public TrainingHistory? TrainingHistory => _trainingHistory;

    /// <summary>
    /// RowToRowMapper対応フラグ
    /// </summary>
    public bool IsRowToRowMapper => false;

    /// <summary>
    /// TorchSharpTransformerのコンストラクタ
    /// </summary>
    public TorchSharpTransformer(
        MlpModel model,
        Dictionary<string, object> hyperparameters,
        string featureColumnName,
        string labelColumnName,
        TaskType taskType,
        TrainingHistory? trainingHistory = null,
        int? seed = null,
        string trainingDeviceName = "CPU")
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // A null dictionary becomes an empty one, so later lookups and serialization never see
        // null.
        _hyperparameters = hyperparameters ?? new Dictionary<string, object>();
        _featureColumnName = featureColumnName;
        _labelColumnName = labelColumnName;
        _taskType = taskType;
        _trainingHistory = trainingHistory;
        _seed = seed;
        _trainingDeviceName = trainingDeviceName;
    }

    /// <summary>
    /// データを変換
    /// </summary>
    /// <remarks>
    /// <para><b>スレッドセーフティ:</b></para>
    /// <para>
    /// このメソッドは `GalreMex.Services.Training.Trainers.TorchSharp.Utils.TorchCpuThreadScope` を使用してスレッドスコープを設定します。
    /// </para>
    /// </remarks>
    public IDataView Transform(IDataView input)
    {
        // Entered without arguments, unlike the estimator's call, which passes a thread count and
        // a cancellation token.
        using var _ = TorchCpuThreadScope.Enter();

        Log.Debug("[TorchSharpTransformer] Transform開始");

        // 予測を作成
        var mlContext = new MLContext();
        // Filled in row order and handed to ML.NET at the end as an in-memory data view.
        var predictions = new List<TorchPrediction>();

        // 特徴量をTensorに変換
        Log.Debug("[TorchSharpTransformer] 特徴量をTensorに変換中...");
        // All rows are converted into one tensor, so the whole input is scored in a single forward
        // pass.
        var features = TensorConverter.ExtractFeatures(input, _featureColumnName);
        Log.Debug("[TorchSharpTransformer] 特徴量Tensor: shape={Shape}, dtype={Dtype}",
            string.Join(",", features.shape), features.dtype);

        // The catch only logs and rethrows; the finally releases the feature tensor even on
        // failure.
        try
        {
            // モデルをeval モードに設定
            _model.eval();

            // モデルのデバイスとdtypeを取得して、入力Tensorを変換
            var modelParams = _model.parameters().GetEnumerator();
            // These defaults apply only when the model has no parameters at all.
            torch.Device modelDevice = torch.CPU;
            torch.ScalarType modelDtype = torch.ScalarType.Float32;
            // The first parameter's device and dtype are taken as the model's; the input tensor is
            // converted to them just below so that forward does not mix devices or precisions.
            if (modelParams.MoveNext())
            {
                modelDevice = modelParams.Current.device;
                modelDtype = modelParams.Current.dtype;
            }
            // After this log the features variable is reassigned to the converted tensor, and that
            // tensor is what the finally block disposes.
            Log.Debug("[TorchSharpTransformer] モデルのdevice={Device}, dtype={Dtype}", modelDevice.type, modelDtype);

            // 入力をモデルのデバイスに移動
            features = features.to(modelDtype, modelDevice, copy: false);
            Log.Debug("[TorchSharpTransformer] 入力Tensor変換後: dtype={Dtype}, device={Device}", features.dtype, features.device.type);

            // 推論実行
            using (torch.no_grad())
            {
                Log.Debug("[TorchSharpTransformer] forward実行中...");
                // eval() above turns dropout off, so repeated calls on the same input give the
                // same scores.
                var outputs = _model.forward(features);
                Log.Debug("[TorchSharpTransformer] forward完了: output shape={Shape}, dtype={Dtype}",
                    string.Join(",", outputs.shape), outputs.dtype);

                // FP32に変換してCPUに移動してからデータを取得
                Log.Debug("[TorchSharpTransformer] 出力をFloat32/CPUに変換中...");
                // With an output size of 1 the result is shaped rows × 1, so flattening yields one
                // score per row in input order, whatever device or precision was used.
                var cpuFp32Outputs = outputs.to(torch.ScalarType.Float32, torch.CPU);
                var outputData = cpuFp32Outputs.data<float>().ToArray();
                Log.Debug("[TorchSharpTransformer] 出力データ取得完了: 要素数={Count}", outputData.Length);

                var schema = input.Schema;
                // The label column is optional and only fills Label when present, while a missing
                // feature column stops Transform with an exception.
                var labelColumn = schema.GetColumnOrNull(_labelColumnName);
                var featureColumn = schema.GetColumnOrNull(_featureColumnName);

                if (featureColumn == null)
                    throw new ArgumentException($"Feature column '{_featureColumnName}' not found.");

                // The cursor reads the same input again, and its row order is relied on to match
                // the order of the flattened scores.
                using var cursor = input.GetRowCursor(schema.ToArray()); // 全カラム取得
                // The feature column is read as a float vector, matching the type TensorConverter
                // extracted.
                var featureGetter = cursor.GetGetter<VBuffer<float>>(featureColumn.Value);
                Func<float>? labelGetter;

                // Boolean labels become 1 or 0, and any other label type is read as a float.
                if (labelColumn != null)
                {
                    // Type checking: Boolean or Float
                    if (labelColumn.Value.Type == BooleanDataViewType.Instance)
                    {
                        var boolGetter = cursor.GetGetter<bool>(labelColumn.Value);
                        labelGetter = () =>
                        {
                            bool val = false;
                            boolGetter(ref val);
                            return val ? 1f : 0f;
                        };
                    }
                    else
                    {
                        // Assume Float
                        var floatGetter = cursor.GetGetter<float>(labelColumn.Value);
                        labelGetter = () =>
                        {
                            float val = 0f;
                            floatGetter(ref val);
                            return val;
                        };
                    }
                }
                else
                {
                    labelGetter = null;
                }

                int outputIdx = 0;
                // The loop stops at whichever runs out first, rows or scores, so extra rows on
                // either side are dropped rather than misaligned.
                while (cursor.MoveNext() && outputIdx < outputData.Length)
                {
                    VBuffer<float> currentFeatures = default;
                    featureGetter(ref currentFeatures);

                    var outputScore = outputData[outputIdx];

                    // 二値分類ではシグモイドで確率に変換
                    var probability = _taskType == TaskType.BinaryClassification
                        ? Sigmoid(outputScore)
                        : outputScore;

                    // For regression Probability is just the raw score and PredictedLabel stays
                    // false; for binary classification a score of 0 gives probability 0.5, which
                    // is not above 0.5, so the label is false.
                    var prediction = new TorchPrediction
                    {
                        Features = currentFeatures.DenseValues().ToArray(),
                        Score = outputScore,
                        Probability = probability,
                        PredictedLabel = _taskType == TaskType.BinaryClassification && probability > 0.5f
                    };

                    // ラベルが存在すれば取得
                    if (labelGetter != null)
                    {
                        // Without a label column Label keeps its default of 0.
                        prediction.Label = labelGetter();
                    }

                    predictions.Add(prediction);

                    outputIdx++;
                }

                Log.Debug("[TorchSharpTransformer] 予測リスト作成完了: {Count}件", predictions.Count);
                // The raw output tensor is released before the no_grad scope ends.
                outputs.Dispose();
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown unchanged, so callers still receive the
            // original error.
            Log.Error(ex, "[TorchSharpTransformer] Transform中にエラー発生");
            throw;
        }
        finally
        {
            features.Dispose();
        }

        Log.Debug("[TorchSharpTransformer] Transform完了");
        // The result holds only the prediction columns; the input's other columns are not carried
        // over.
        return mlContext.Data.LoadFromEnumerable(predictions);
    }

    /// <summary>
    /// 出力スキーマを取得
    /// </summary>
    public DataViewSchema GetOutputSchema(DataViewSchema inputSchema)
    {
        // The schema is built from one dummy prediction rather than from inputSchema, which is
        // ignored.
        var mlContext = new MLContext();

        // ダミーデータでスキーマを取得
        var dummyPredictions = new List<TorchPrediction>
        {
            new()
            {
                // Sizing the dummy vector to the model's input width makes the Features column
                // report the same vector length that Transform produces.
                Features = new float[_model.InputSize],
                Score = 0f,
                Probability = 0f,
                PredictedLabel = false,
                Label = 0f
            }
        };

        return mlContext.Data.LoadFromEnumerable(dummyPredictions).Schema;
    }

    /// <summary>
    /// IRowToRowMapperを取得
    /// </summary>
    public IRowToRowMapper GetRowToRowMapper(DataViewSchema inputSchema)
    {
        // Consistent with IsRowToRowMapper returning false, since predictions are made for the
        // whole data view at once.
        throw new NotSupportedException("GetRowToRowMapper is not supported for TorchSharpTransformer.");
    }

    /// <summary>
    /// モデルを保存（ML.NETの形式でないため、カスタム保存）
    /// </summary>
    void ICanSaveModel.Save(ModelSaveContext ctx)
    {
        // Explicitly implemented so that calls through ML.NET's save path fail with a message
        // pointing to SaveModel.
        throw new NotSupportedException(
            "TorchSharpモデルはML.NETの標準保存形式をサポートしていません。代わりに SaveModel(string modelDirectory) メソッドを使用してください。");
    }

    /// <summary>
    /// モデルを保存（カスタムメソッド）
    /// </summary>
    public void SaveModel(string modelDirectory)
    {
        // Converts the model in place, so after saving this transformer's model is float32 on CPU,
        // and later Transform calls run on CPU.
        using var _ = TorchCpuThreadScope.Enter();

        Directory.CreateDirectory(modelDirectory);

        // 保存前にモデルを Float32 および CPU に変換
        _model.to(torch.ScalarType.Float32);
        _model.to(torch.CPU);
        Log.Debug("[TorchSharpTransformer] モデルをFP32/CPUに変換して保存します");

        // モデル状態を保存
        var modelPath = Path.Combine(modelDirectory, "model.pt");
        // Only the state is written; LoadModel needs architecture.json to rebuild a network with
        // matching layer shapes before loading it.
        _model.save(modelPath);

        // アーキテクチャ情報を保存
        var archInfo = new TorchModelArchitecture
        {
            InputSize = _model.InputSize,
            HiddenSizes = _model.HiddenSizes.ToList(),
            OutputSize = _model.OutputSize,
            TaskType = _taskType.ToString(),
            Hyperparameters = _hyperparameters,
            Seed = _seed,
            DeviceName = _trainingDeviceName,
            TrainedAt = DateTime.UtcNow
        };

        // TrainedAt records the time of saving in UTC, not the time training ran.
        var archPath = Path.Combine(modelDirectory, "architecture.json");
        var json = System.Text.Json.JsonSerializer.Serialize(archInfo,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(archPath, json);
    }

    /// <summary>
    /// 保存されたモデルからTorchSharpTransformerを復元
    /// </summary>
    public static TorchSharpTransformer LoadModel(string modelDirectory, ITorchDeviceProvider deviceProvider)
    {
        using var _ = TorchCpuThreadScope.Enter();

        // Checked before any file is read, so a null provider fails without touching the
        // directory.
        ArgumentNullException.ThrowIfNull(deviceProvider);

        // アーキテクチャ情報を読み込み
        var archPath = Path.Combine(modelDirectory, "architecture.json");
        var json = File.ReadAllText(archPath);
        // A missing file makes File.ReadAllText throw, while JSON that deserializes to null is
        // turned into an InvalidOperationException.
        var archInfo = System.Text.Json.JsonSerializer.Deserialize<TorchModelArchitecture>(json)
            ?? throw new InvalidOperationException("Failed to deserialize architecture info.");

        var dropoutValue = archInfo.Hyperparameters.GetValueOrDefault("DropoutRate", 0.2);
        var dropout = dropoutValue is System.Text.Json.JsonElement dropoutElement
            ? dropoutElement.GetDouble()
            : Convert.ToDouble(dropoutValue);
        var activation = archInfo.Hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU";

        // モデルを再構築
        var model = new MlpModel(
            archInfo.InputSize,
            archInfo.HiddenSizes.ToArray(),
            archInfo.OutputSize,
            dropout,
            activation);

        // モデル状態を読み込み
        var modelPath = Path.Combine(modelDirectory, "model.pt");
        // The rebuilt layer sizes must match the saved weights, which is why the network is
        // rebuilt from the stored architecture rather than from defaults.
        model.load(modelPath);

        // 利用可能なデバイスに移動
        var device = deviceProvider.GetAvailableDevice();
        // The device comes from GetAvailableDevice, not from the device recorded at save time.
        model.to(device);

        // Parsing is case-sensitive and throws if the stored name is not a TaskType member; the
        // returned transformer uses the default column names "Features" and "Label", has no seed
        // or history, and records "CPU" as the device.
        var taskType = Enum.Parse<TaskType>(archInfo.TaskType);

        // 列名は既定値、デバイス名はCPUとして復元
        return new TorchSharpTransformer(
            model,
            archInfo.Hyperparameters,
            "Features",
            "Label",
            taskType,
            trainingDeviceName: "CPU");
    }

    /// <summary>
    /// シグモイド関数
    /// </summary>
    private static float Sigmoid(float x)
    {
        // For example x = 2 gives about 0.881, and large negative scores approach 0 without going
        // below it.
        return 1.0f / (1.0f + MathF.Exp(-x));
    }

    /// <inheritdoc />
    public Task SaveAsync(string outputDirectory, TransformationStats transformationStats)
    {
        // The synchronous serializer runs on a thread-pool thread, so the returned task completes
        // when it finishes or faults if it throws.
        return Task.Run(() => TorchModelSerializer.Save(this, outputDirectory, transformationStats));
    }

    /// <inheritdoc />
    public TorchSharpModelMetadata CreateMetadata()
    {
        // Metadata is built entirely by TorchModelSerializer from this transformer's public
        // members.
        return TorchModelSerializer.CreateMetadata(this);
    }
}

/// <summary>
/// TorchSharp MLP モデル予測結果
/// ML.NET prediction pattern に従う
/// </summary>
public class TorchPrediction
{
    /// <summary>
    /// 実際のラベル（正解）
    /// </summary>
    public float Label { get; set; }

    /// <summary>
    /// 予測スコア（二値分類は生スコア、回帰は予測値）
    /// </summary>
    public float Score { get; set; }

    /// <summary>
    /// シグモイド変換後の確率（0～1 の範囲）
    /// 二値分類で使用
    /// </summary>
    public float Probability { get; set; }

    /// <summary>
    /// 二値分類の予測ラベル（Probability > 0.5）
    /// </summary>
    public bool PredictedLabel { get; set; }

    /// <summary>
    /// 入力特徴量ベクトル
    /// </summary>
    [VectorType]
    public float[] Features { get; set; } = Array.Empty<float>();
}

/// <summary>
/// モデルアーキテクチャ情報（JSON保存用）
/// </summary>
public class TorchModelArchitecture
{
    /// <summary>
    /// 入力サイズ
    /// </summary>
    public int InputSize { get; set; }

    /// <summary>
    /// 隠れ層サイズ
    /// </summary>
    public List<int> HiddenSizes { get; set; } = new();

    /// <summary>
    /// 出力サイズ
    /// </summary>
    public int OutputSize { get; set; }

    /// <summary>
    /// タスクタイプ
    /// </summary>
    public string TaskType { get; set; } = string.Empty;

    /// <summary>
    /// ハイパーパラメータ
    /// </summary>
    public Dictionary<string, object> Hyperparameters { get; set; } = new();

    /// <summary>
    /// 学習時の乱数シード
    /// </summary>
    public int? Seed { get; set; }

    /// <summary>
    /// 学習時のデバイス名
    /// </summary>
    public string? DeviceName { get; set; }

    /// <summary>
    /// 学習日時
    /// </summary>
    public DateTime TrainedAt { get; set; }
}
