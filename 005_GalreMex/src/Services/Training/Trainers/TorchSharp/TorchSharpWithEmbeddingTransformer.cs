/*
 * Wraps a trained TorchSharp MLP that has embedding layers so ML.NET pipelines can call it as an
 * ITransformer, and saves it to or loads it from a directory. Transform pulls the feature column
 * into one tensor and moves it to the model's device and dtype. It runs one batched forward pass
 * without gradients, then walks the input rows in order, pairing each row with the next output
 * value to build TorchPrediction records that come back as an IDataView. SaveModel writes the
 * weights to model.pt and the shape and settings to architecture.json; LoadModel reads the JSON
 * first to rebuild an identical network, then loads model.pt into it. Row-by-row mapping and
 * ML.NET's own save format throw NotSupportedException.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Training;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using Serilog;
using System.IO;
using System.Text.Json;
using TorchSharp;
using torch = TorchSharp.torch;
using ScalarType = TorchSharp.torch.ScalarType;

namespace GalreMex.Services.Training.Trainers.TorchSharp
{
    /// <summary>
    /// Embedding層を持つTorchSharp MLPモデルのML.NET互換トランスフォーマー
    /// </summary>
    public class TorchSharpWithEmbeddingTransformer : ITransformer, Microsoft.ML.ICanSaveModel, ISerializableTransformer
    {
        /// <summary>
        /// The network itself; SaveModel converts it in place to Float32 on the CPU, so any
        /// Transform after a save runs there because Transform follows the model's own placement.
        /// </summary>
        private readonly MlpWithEmbeddingModel _model;
        /// <summary>
        /// Written unchanged into architecture.json; LoadModel reads back only the "DropoutRate"
        /// and "Activation" keys to rebuild the network.
        /// </summary>
        private readonly Dictionary<string, object> _hyperparameters;
        private readonly string _featureColumnName;
        private readonly string _labelColumnName;
        private readonly TaskType _taskType;
        /// <summary>
        /// Per-column embedding settings, each with a category-to-index map and a feature position,
        /// copied field by field into EmbeddingConfigSerialized on save and back on load.
        /// </summary>
        private readonly List<EmbeddingConfig> _embeddingConfigs;
        private readonly TrainingHistory _trainingHistory;
        /// <summary>
        /// Seed and device name are only recorded in architecture.json; LoadModel does not pass
        /// them back, so a reloaded instance has a null seed, the default "CPU" name and no
        /// training history.
        /// </summary>
        private readonly int? _seed;
        private readonly string _trainingDeviceName;

        /// <summary>
        /// 訓練済みモデル
        /// </summary>
        public MlpWithEmbeddingModel Model => _model;

        /// <summary>
        /// ハイパーパラメータ
        /// </summary>
        public Dictionary<string, object> Hyperparameters => _hyperparameters;

        /// <summary>
        /// タスク種別
        /// </summary>
        public TaskType TaskType => _taskType;

        /// <summary>
        /// Embedding設定
        /// </summary>
        public IReadOnlyList<EmbeddingConfig> EmbeddingConfigs => _embeddingConfigs;

        /// <summary>
        /// 訓練履歴
        /// </summary>
        public TrainingHistory TrainingHistory => _trainingHistory;

        /// <summary>
        /// ITransformerインターフェースの実装
        /// </summary>
        public bool IsRowToRowMapper => false;

        /// <summary>
        /// TorchSharpWithEmbeddingTransformerのコンストラクタ
        /// </summary>
        /// <param name="model">訓練済みMLPWithEmbeddingモデル</param>
        /// <param name="hyperparameters">ハイパーパラメータ</param>
        /// <param name="featureColumnName">特徴量列名</param>
        /// <param name="labelColumnName">ラベル列名</param>
        /// <param name="taskType">タスク種別</param>
        /// <param name="embeddingConfigs">Embedding設定リスト</param>
        /// <param name="trainingHistory">訓練履歴（オプション）</param>
        /// <param name="seed">訓練時に使用したシード</param>
        /// <param name="trainingDeviceName">訓練時に使用したデバイス名</param>
        public TorchSharpWithEmbeddingTransformer(
            MlpWithEmbeddingModel model,
            Dictionary<string, object> hyperparameters,
            string featureColumnName,
            string labelColumnName,
            TaskType taskType,
            List<EmbeddingConfig> embeddingConfigs,
            TrainingHistory? trainingHistory = null,
            int? seed = null,
            string trainingDeviceName = "CPU")
        {
            // Only the model is required; null hyperparameters and embedding lists become empty
            // collections, while column names and history are stored as given.
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _hyperparameters = hyperparameters ?? new Dictionary<string, object>();
            _featureColumnName = featureColumnName;
            _labelColumnName = labelColumnName;
            _taskType = taskType;
            _embeddingConfigs = embeddingConfigs ?? new List<EmbeddingConfig>();
            _trainingHistory = trainingHistory;
            _seed = seed;
            _trainingDeviceName = trainingDeviceName;
        }

        /// <summary>
        /// データを変換して予測結果を生成します。
        /// </summary>
        public IDataView Transform(IDataView input)
        {
            // Declared with using, so the scope lasts for the whole method and is released when it
            // returns or throws.
            using var cpuScope = TorchCpuThreadScope.Enter();
            Log.Debug($"[TorchSharpWithEmbeddingTransformer] Transform開始");

            // MLContextを作成
            var mlContext = new MLContext();

            // 入力データから特徴量を抽出
            var predictions = new List<TorchPrediction>();

            // ML.NETのDataViewから特徴量を抽出してTensorに変換
            Log.Debug($"[TorchSharpWithEmbeddingTransformer] 特徴量をTensorに変換中...");
            // Every row's features are extracted into one tensor up front, so the whole input is
            // scored in a single forward pass rather than row by row.
            var featuresTensor = TensorConverter.ExtractFeatures(input, _featureColumnName);
            Log.Debug("[TorchSharpWithEmbeddingTransformer] 特徴量Tensor: shape={Shape}, dtype={Dtype}", string.Join(",", featuresTensor.shape), featuresTensor.dtype);

            try
            {
                // eval() turns off dropout, so repeated calls give the same scores.
                _model.eval();

                // モデルのデバイスを取得（最初のパラメータから）
                var modelParams = _model.parameters().GetEnumerator();
                // These defaults apply only when the model has no parameters at all.
                torch.Device modelDevice = torch.CPU;
                ScalarType modelDType = ScalarType.Float32;

                // Placement is taken from the first parameter alone, which matches the input to
                // the model only while all parameters share one device and dtype.
                if (modelParams.MoveNext())
                {
                    modelDevice = modelParams.Current.device;
                    modelDType = modelParams.Current.dtype;
                }

                Log.Debug("[TorchSharpWithEmbeddingTransformer] モデルのdevice={Device}, dtype={Dtype}", modelDevice.type, modelDType);

                // 入力テンソルをモデルと同じdtype/deviceに変換
                featuresTensor = featuresTensor.to(modelDType, modelDevice);
                Log.Debug("[TorchSharpWithEmbeddingTransformer] 入力Tensor変換後: dtype={Dtype}, device={Device}", featuresTensor.dtype, featuresTensor.device.type);

                // no_grad stops autograd from recording the forward pass, so no gradient graph is
                // kept during inference.
                using (torch.no_grad())
                {
                    Log.Debug($"[TorchSharpWithEmbeddingTransformer] forward実行中...");
                    var output = _model.forward(featuresTensor);
                    Log.Debug("[TorchSharpWithEmbeddingTransformer] forward完了: output shape={Shape}, dtype={Dtype}", string.Join(",", output.shape), output.dtype);

                    // Float32/CPUに変換してからデータ取得
                    Log.Debug($"[TorchSharpWithEmbeddingTransformer] 出力をFloat32/CPUに変換中...");
                    // The output may be half precision or on a GPU; data<float>() reads Float32
                    // host memory, so it is converted first.
                    var outputCpu = output.to(ScalarType.Float32, torch.CPU);
                    // The output is flattened in row-major order; with one output per row, element
                    // i is the raw score of row i.
                    var predictionValues = outputCpu.data<float>().ToArray();
                    Log.Debug("[TorchSharpWithEmbeddingTransformer] 出力データ取得完了: 要素数={Count}", predictionValues.Length);

                    // 各サンプルの予測結果を作成
                    var schema = input.Schema;
                    var featureCol = schema.GetColumnOrNull(_featureColumnName);
                    var labelCol = schema.GetColumnOrNull(_labelColumnName);

                    // A missing label column is allowed and only leaves Label unset, but a missing
                    // feature column stops the call here.
                    if (featureCol is null)
                    {
                        throw new ArgumentException($"Feature column '{_featureColumnName}' not found.");
                    }

                    // A fresh cursor reads the same input again, in the same row order used by the
                    // feature extraction, so row idx lines up with predictionValues[idx].
                    using (var cursor = input.GetRowCursor(schema))
                    {
                        var featuresGetter = cursor.GetGetter<VBuffer<float>>(featureCol.Value);
                        Func<float>? labelGetter = null;

                        if (labelCol != null)
                        {
                            // Boolean labels become 1 or 0; any other label column must be
                            // readable as float by ML.NET, or GetGetter throws.
                            if (labelCol.Value.Type == BooleanDataViewType.Instance)
                            {
                                var boolGetter = cursor.GetGetter<bool>(labelCol.Value);
                                labelGetter = () => 
                                {
                                    bool val = false;
                                    boolGetter(ref val);
                                    return val ? 1f : 0f;
                                };
                            }
                            else
                            {
                                var floatGetter = cursor.GetGetter<float>(labelCol.Value);
                                labelGetter = () => 
                                {
                                    float val = 0f;
                                    floatGetter(ref val);
                                    return val;
                                };
                            }
                        }

                        int idx = 0;
                        // Stops at whichever runs out first; for example 100 rows and 100 output
                        // values give 100 predictions, while a count mismatch shortens the result
                        // without an error.
                        while (cursor.MoveNext() && idx < predictionValues.Length)
                        {
                            VBuffer<float> features = default;
                            featuresGetter(ref features);

                            // The raw network output, kept as Score for every task type.
                            float rawPrediction = predictionValues[idx];

                            // 二値分類の場合、シグモイドで確率に変換
                            float probability = _taskType == TaskType.BinaryClassification
                                ? Sigmoid(rawPrediction)
                                : rawPrediction;

                            // A probability above 0.5 is the same as a raw score above 0: a score
                            // of 0 gives 0.5 and false, 0.1 gives about 0.525 and true. For other
                            // task types PredictedLabel stays false and Probability equals the raw
                            // score.
                            bool predictedLabel = _taskType == TaskType.BinaryClassification && probability > 0.5f;

                            var prediction = new TorchPrediction
                            {
                                Features = features.DenseValues().ToArray(),
                                Score = rawPrediction,
                                Probability = probability,
                                PredictedLabel = predictedLabel
                            };

                            // ラベルがあれば取得
                            if (labelGetter != null)
                            {
                                // When there is no label column, Label keeps its default value.
                                prediction.Label = labelGetter();
                            }

                            predictions.Add(prediction);
                            idx++;
                        }

                        Log.Debug("[TorchSharpWithEmbeddingTransformer] 予測リスト作成完了: {Count}件", predictions.Count);
                    }

                    // The output tensor is released here; the input tensor is released in the
                    // finally block whether or not an error occurred.
                    output.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[TorchSharpWithEmbeddingTransformer] Transform中にエラー発生");
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
            finally
            {
                featuresTensor.Dispose();
            }

            Log.Debug($"[TorchSharpWithEmbeddingTransformer] Transform完了");
            // The predictions were fully built in memory, and LoadFromEnumerable exposes them as
            // an IDataView whose schema comes from TorchPrediction.
            return mlContext.Data.LoadFromEnumerable(predictions);
        }

        /// <summary>
        /// 出力スキーマを取得します。
        /// </summary>
        public DataViewSchema GetOutputSchema(DataViewSchema inputSchema)
        {
            // Loads one placeholder record only to obtain the schema inferred from
            // TorchPrediction. inputSchema is not consulted, so every input gets the same output
            // schema.
            var mlContext = new MLContext();

            // TorchPredictionのスキーマを返す
            var tempData = new List<TorchPrediction>
            {
                new()
                {
                    Features = new float[_model.TotalInputSize],
                    Score = 0,
                    Probability = 0,
                    PredictedLabel = false,
                    Label = 0
                }
            };

            return mlContext.Data.LoadFromEnumerable(tempData).Schema;
        }

        /// <summary>
        /// 行単位の変換器を取得します。
        /// </summary>
        public IRowToRowMapper GetRowToRowMapper(DataViewSchema inputSchema)
        {
            // TorchSharpモデルは行単位の変換をサポートしない
            throw new NotSupportedException(
                "GetRowToRowMapper is not supported for TorchSharpWithEmbeddingTransformer.");
        }

        /// <summary>
        /// ML.NETのModelSaveContextを使用した保存メソッド
        /// </summary>
        void Microsoft.ML.ICanSaveModel.Save(ModelSaveContext ctx)
        {
            // TorchSharpモデルは専用の保存形式を使用するため、このメソッドは実装しない
            throw new NotSupportedException("TorchSharpモデルはML.NETの標準保存形式をサポートしていません。代わりに SaveModel(string modelDirectory) メソッドを使用してください。");
        }

        /// <summary>
        /// TorchSharpモデルをディレクトリに保存します。
        /// </summary>
        public void SaveModel(string modelDirectory)
        {
            using var cpuScope = TorchCpuThreadScope.Enter();
            // CreateDirectory does nothing if the directory exists; both files are then
            // overwritten.
            Directory.CreateDirectory(modelDirectory);

            // FP32に変換してから保存（dtype不整合を防ぐ）
            _model.to(ScalarType.Float32);
            // These conversions change the model in place rather than a copy, and it stays in
            // Float32 on the CPU after the save.
            _model.to(torch.CPU);
            Log.Debug($"[TorchSharpWithEmbeddingTransformer] モデルをFP32/CPUに変換して保存します");

            // モデルパラメータを保存
            var modelPath = Path.Combine(modelDirectory, "model.pt");
            // Saves weights only; LoadModel must rebuild the same layer shapes before loading
            // them, which is why architecture.json is written alongside.
            _model.save(modelPath);

            // アーキテクチャ情報を保存
            var architecture = new MlpWithEmbeddingModelArchitecture
            {
                NumericInputSize = _model.NumericInputSize,
                TotalInputSize = _model.TotalInputSize,
                HiddenSizes = _model.HiddenSizes.ToList(),
                OutputSize = _model.OutputSize,
                TaskType = _taskType.ToString(),
                Hyperparameters = _hyperparameters,
                EmbeddingConfigs = _embeddingConfigs.Select(c => new EmbeddingConfigSerialized
                {
                    ColumnName = c.ColumnName,
                    NumCategories = c.NumCategories,
                    EmbeddingDim = c.EmbeddingDim,
                    CategoryToIndex = c.CategoryToIndex,
                    FeatureIndex = c.FeatureIndex
                }).ToList(),
                Seed = _seed,
                DeviceName = _trainingDeviceName,
                TrainedAt = DateTime.UtcNow
            };

            // The JSON also records TrainedAt, which holds the UTC time of this save call rather
            // than the end of training.
            var architecturePath = Path.Combine(modelDirectory, "architecture.json");
            var architectureJson = JsonSerializer.Serialize(architecture, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(architecturePath, architectureJson);
        }

        /// <summary>
        /// TorchSharpモデルをディレクトリから読み込みます。
        /// </summary>
        public static TorchSharpWithEmbeddingTransformer LoadModel(string modelDirectory, ITorchDeviceProvider deviceProvider)
        {
            using var cpuScope = TorchCpuThreadScope.Enter();
            ArgumentNullException.ThrowIfNull(deviceProvider);
            // アーキテクチャ情報を読み込む
            var architecturePath = Path.Combine(modelDirectory, "architecture.json");
            var architectureJson = File.ReadAllText(architecturePath);
            // A JSON document that is just null deserializes to null and is rejected here.
            var architecture = JsonSerializer.Deserialize<MlpWithEmbeddingModelArchitecture>(architectureJson)
                ?? throw new InvalidOperationException("Failed to deserialize architecture info.");

            // EmbeddingConfigを復元
            var embeddingConfigs = architecture.EmbeddingConfigs.Select(c => new EmbeddingConfig
            {
                ColumnName = c.ColumnName,
                NumCategories = c.NumCategories,
                EmbeddingDim = c.EmbeddingDim,
                CategoryToIndex = c.CategoryToIndex,
                FeatureIndex = c.FeatureIndex
            }).ToList();

            // ハイパーパラメータを復元
            var dropoutValue = architecture.Hyperparameters.GetValueOrDefault("DropoutRate", 0.2);
            // Hyperparameters is typed as object, so values read from JSON arrive as JsonElement
            // and are read with GetDouble. The boxed default 0.2 used when the key is absent goes
            // through Convert instead; for example, a saved 0.3 comes back as 0.3.
            var dropoutRate = dropoutValue is JsonElement dropoutElement ? dropoutElement.GetDouble() : Convert.ToDouble(dropoutValue);
            // For a JSON string element ToString returns its text, such as "ReLU"; a missing key
            // falls back to "ReLU".
            var activationType = architecture.Hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU";

            // モデルを再構築
            var model = new MlpWithEmbeddingModel(
                architecture.NumericInputSize,
                embeddingConfigs,
                architecture.HiddenSizes.ToArray(),
                architecture.OutputSize,
                dropoutRate,
                activationType);

            // モデルパラメータを読み込む
            var modelPath = Path.Combine(modelDirectory, "model.pt");
            // Loading succeeds only if the rebuilt network has the same parameter names and shapes
            // as the one that was saved.
            model.load(modelPath);

            // デバイスを設定
            var device = deviceProvider.GetAvailableDevice();
            // The device comes from the provider at load time, not from the DeviceName recorded in
            // the JSON.
            model.to(device);

            // TaskType was saved with ToString, so the name parses back; an unknown name throws.
            // The returned transformer always uses the column names "Features" and "Label",
            // whatever names were used in training.
            var taskType = Enum.Parse<TaskType>(architecture.TaskType);

            // TorchSharpWithEmbeddingTransformerを作成して返す
            return new TorchSharpWithEmbeddingTransformer(
                model,
                architecture.Hyperparameters,
                "Features",
                "Label",
                taskType,
                embeddingConfigs);
        }

        private static float Sigmoid(float x)
        {
            // Maps any score into (0, 1); for example x = 2 gives 1/(1 + e^-2) ≈ 0.881. A large
            // negative x makes Exp overflow to infinity, and the result is 0.
            return 1.0f / (1.0f + MathF.Exp(-x));
        }

        /// <summary>
        /// モデルを非同期に指定したディレクトリに保存します。
        /// </summary>
        public Task SaveAsync(string outputDirectory, TransformationStats transformationStats)
        {
            // Runs the serializer on a thread-pool thread; the task finishes when it returns and
            // carries any exception it throws.
            return Task.Run(() => TorchModelSerializer.Save(this, outputDirectory, transformationStats));
        }

        /// <summary>
        /// モデルのメタデータを生成します。
        /// </summary>
        public TorchSharpModelMetadata CreateMetadata()
        {
            return TorchModelSerializer.CreateMetadata(this);
        }
    }

    /// <summary>
    /// MlpWithEmbeddingModelのアーキテクチャ情報（JSON保存用）
    /// </summary>
    internal class MlpWithEmbeddingModelArchitecture
    {
        /// <summary>
        /// Of these fields, LoadModel passes NumericInputSize, HiddenSizes, OutputSize, the
        /// embedding list and two hyperparameters to the model constructor, and parses TaskType;
        /// TotalInputSize, Seed, DeviceName and TrainedAt are written but not read back.
        /// </summary>
        public int NumericInputSize { get; set; }
        public int TotalInputSize { get; set; }
        public List<int> HiddenSizes { get; set; } = new();
        public int OutputSize { get; set; }
        public string TaskType { get; set; } = string.Empty;
        /// <summary>
        /// Values are object, so System.Text.Json hands them back as JsonElement on load, which
        /// LoadModel handles explicitly.
        /// </summary>
        public Dictionary<string, object> Hyperparameters { get; set; } = new();
        public List<EmbeddingConfigSerialized> EmbeddingConfigs { get; set; } = new();
        public int? Seed { get; set; }
        public string DeviceName { get; set; }
        public DateTime TrainedAt { get; set; }
    }

    /// <summary>
    /// EmbeddingConfigの保存用構造体
    /// </summary>
    internal class EmbeddingConfigSerialized
    {
        public string ColumnName { get; set; } = string.Empty;
        public int NumCategories { get; set; }
        public int EmbeddingDim { get; set; }
        /// <summary>
        /// Maps each category string to its embedding row index for that column.
        /// </summary>
        public Dictionary<string, int> CategoryToIndex { get; set; } = new();
        public int FeatureIndex { get; set; }
    }
}
