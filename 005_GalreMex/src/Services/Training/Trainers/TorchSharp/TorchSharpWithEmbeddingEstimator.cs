/*
 * Trains a multilayer network on one feature column and one label column of an ML.NET data view
 * and returns a transformer that wraps the trained model. Settings arrive through the constructor,
 * the settable properties or Configure, and must be in place before Fit is called. Fit converts
 * the data to tensors on the selected device and builds embedding settings for categorical columns
 * found in the transformation statistics. It then seeds the random state, creates the model, hands
 * everything to TorchTrainer and packages the model with its training history. Tensors are
 * disposed on every exit, and the model is disposed if fitting throws after the model exists.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using Serilog;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Training;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using TorchSharp;

namespace GalreMex.Services.Training.Trainers.TorchSharp
{
    /// <summary>
    /// カテゴリ特徴量の埋め込み層（Embedding Layer）を備えたTorchSharpトレーナー
    /// </summary>
    public class TorchSharpWithEmbeddingEstimator : IEstimator<TorchSharpWithEmbeddingTransformer>, IConfigurableEstimator
    {
        private readonly ITorchDeviceProvider _deviceProvider;
        /// <summary>
        /// Read by key for "HiddenSizes", "DropoutRate" and "Activation", and also passed to the
        /// thread settings, the trainer and the returned transformer.
        /// </summary>
        private readonly Dictionary<string, object> _hyperparameters;
        private readonly string _labelColumnName;
        private readonly string _featureColumnName;
        private readonly TaskType _taskType;
        /// <summary>
        /// Backs the TransformationStats property; while it is null, BuildEmbeddingConfigs yields
        /// no embeddings and the model is a plain MLP.
        /// </summary>
        private TransformationStats? _transformationStats;

        /// <summary>
        /// 訓練進捗報告用の IProgress&lt;TorchTrainingProgress&gt;
        /// </summary>
        public IProgress<TorchTrainingProgress>? TrainingProgress { get; set; }

        /// <summary>
        /// When set, this takes precedence over TrainingProgress: it is wrapped in an adapter and
        /// TrainingProgress is ignored.
        /// </summary>
        public IProgress<GalreMex.Services.Training.Models.TrainingProgress>? UiProgress { get; set; }

        /// <summary>
        /// Used as a log prefix tag, added to Seed to give each trial its own seed, and passed on
        /// to the trainer.
        /// </summary>
        public int? TrialIndex { get; set; }

        /// <summary>
        /// Passed to both the CPU thread scope and the training loop.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        public TransformationStats? TransformationStats
        {
            get => _transformationStats;
            set => _transformationStats = value;
        }

        /// <summary>
        /// Base seed. With no value and no TrialIndex, Fit randomizes the seed instead.
        /// </summary>
        public int? Seed { get; set; }

        /// <summary>
        /// Optional; when null, the trainer receives null validation tensors.
        /// </summary>
        public IDataView? ValidationData { get; set; }

        public EarlyStoppingConfig? EarlyStopping { get; set; }

        /// <summary>
        /// 学習設定を一括適用（IConfigurableEstimator実装）
        /// </summary>
        public void Configure(EstimatorConfiguration config)
        {
            // Each setting is copied only when the configuration supplies it, so absent values
            // leave what the estimator already holds. Settings are never reset to null here.
            if (config.UiProgress != null)
            {
                this.UiProgress = config.UiProgress;
            }

            if (config.TransformationStats != null)
            {
                this.TransformationStats = config.TransformationStats;
            }

            if (config.CancellationToken.HasValue)
            {
                this.CancellationToken = config.CancellationToken.Value;
            }

            if (config.Seed.HasValue)
            {
                this.Seed = config.Seed;
            }

            if (config.ValidationData != null)
            {
                this.ValidationData = config.ValidationData;
            }

            if (config.EarlyStopping != null)
            {
                this.EarlyStopping = config.EarlyStopping;
            }

            if (config.TrialIndex.HasValue)
            {
                this.TrialIndex = config.TrialIndex;
            }
        }

        public TorchSharpWithEmbeddingEstimator(
            ITorchDeviceProvider deviceProvider,
            Dictionary<string, object> hyperparameters,
            string labelColumnName = "Label",
            string featureColumnName = "Features",
            TaskType taskType = TaskType.BinaryClassification,
            TransformationStats? transformationStats = null)
        {
            // Only the device provider and the hyperparameters are null-checked; the column names
            // are used as given.
            _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
            _hyperparameters = hyperparameters ?? throw new ArgumentNullException(nameof(hyperparameters));
            _labelColumnName = labelColumnName;
            _featureColumnName = featureColumnName;
            _taskType = taskType;
            _transformationStats = transformationStats;
        }

        public TorchSharpWithEmbeddingTransformer Fit(IDataView input)
        {
            // The thread count comes from the hyperparameters, and the scope is disposed on every
            // exit from Fit, including exceptions.
            using var threadScope = TorchCpuThreadScope.Enter(TrainerThreadSettings.GetThreadCount(_hyperparameters), CancellationToken);
            // FitCore fills this through its out parameter once the model exists, so a failure
            // during training can still release the model.
            MlpWithEmbeddingModel? pendingModel = null;
            try
            {
                return FitCore(input, out pendingModel);
            }
            catch
            {
                // Before the model is created this is still null and nothing is disposed; on
                // success the model belongs to the returned transformer and is not disposed here.
                pendingModel?.Dispose();
                throw;
            }
        }

        private TorchSharpWithEmbeddingTransformer FitCore(IDataView input, out MlpWithEmbeddingModel pendingModel)
        {
            // Assigned first so the out parameter is definitely assigned. Because out is by
            // reference, Fit's variable sees the model as soon as it is set below, even if a later
            // step throws.
            pendingModel = null!;
            // With TrialIndex 3 the prefix is "[TorchSharpWithEmbeddingEstimator][P3]".
            var logPrefix = TrialIndex.HasValue ? $"[TorchSharpWithEmbeddingEstimator][P{TrialIndex}]" : "[TorchSharpWithEmbeddingEstimator]";

            Log.Information("{LogPrefix} Fit開始 - FeatureColumn: {Feature}, LabelColumn: {Label}", logPrefix, _featureColumnName, _labelColumnName);

            var device = _deviceProvider.GetSelectedDevice();
            Log.Information("{LogPrefix} デバイス: {Device}", logPrefix, _deviceProvider.GetDeviceDisplayName());

            var (xData, yData) = TensorConverter.FromDataView(input, _featureColumnName, _labelColumnName);
            Log.Debug("{LogPrefix} Tensor変換完了 - Features: {FeaturesShape}, Labels: {LabelsShape}",
                logPrefix, xData.shape, yData.shape);

            try
            {
                var xSource = xData;
                var ySource = yData;
                // When to() returns the same object, the tensor is already on the device and must
                // not be disposed yet; the outer finally disposes it.
                xData = xData.to(device);
                if (!ReferenceEquals(xSource, xData)) xSource.Dispose();
                yData = yData.to(device);
                if (!ReferenceEquals(ySource, yData)) ySource.Dispose();

                // Dimension 1 is the per-row feature count. Rows are dimension 0.
                var totalFeatureSize = (int)xData.size(1);

                // 埋め込み可能な特徴量のフィルタリング
                var embeddingConfigs = BuildEmbeddingConfigs(totalFeatureSize);

                // 埋め込み対象を除いた残り特徴量数を算出
                var remainingInputSize = totalFeatureSize - embeddingConfigs.Count;

                // ハイパーパラメータ
                var hiddenSizes = ParseHiddenSizes(_hyperparameters.GetValueOrDefault("HiddenSizes", "128,64,32")?.ToString() ?? "128,64,32");
                var dropout = Convert.ToDouble(_hyperparameters.GetValueOrDefault("DropoutRate", 0.2));
                var activation = _hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU";
                // A single output unit is used for every task type.
                var outputSize = 1;

                // Seed設定はモデル作成前に実行する
                if (Seed.HasValue)
                {
                    // Base seed 42 with TrialIndex 3 gives 45. Seeding happens before CreateModel
                    // so that weight initialization follows the seed.
                    var actualSeed = TrialIndex.HasValue ? Seed.Value + TrialIndex.Value : Seed.Value;
                    TorchRandomState.SetSeed(actualSeed);
                    if (TrialIndex.HasValue)
                    {
                        Log.Information("{LogPrefix} 乱数シード設定: {Seed}（ベース: {BaseSeed} + Trial: {Trial}）", logPrefix, actualSeed, Seed.Value, TrialIndex.Value);
                    }
                    else
                    {
                        Log.Information("[TorchSharpWithEmbeddingEstimator] 乱数シード設定: {Seed}（モデル初期化前）", actualSeed);
                    }
                }
                else if (!TrialIndex.HasValue)
                {
                    TorchRandomState.RandomizeSeed();
                    Log.Information("[TorchSharpWithEmbeddingEstimator] ランダムシード設定（モデル初期化前、非決定的学習）");
                }
                else
                {
                    // With a TrialIndex but no Seed, the global random state is left untouched.
                    Log.Debug("{LogPrefix} Seed未指定かつTrialIndex設定のためシード設定をスキップ（非決定的並列実行）", logPrefix);
                }

                // モデル作成
                MlpWithEmbeddingModel model;
                // When embeddingConfigs is empty, remainingInputSize equals totalFeatureSize, so
                // both branches pass the same input size.
                if (embeddingConfigs.Count > 0)
                {
                    model = CreateModel(remainingInputSize, embeddingConfigs, hiddenSizes, outputSize, dropout, activation);
                }
                else
                {
                    // 埋め込み対象なし: 通常のMLPとして構築
                    model = CreateModel(totalFeatureSize, new List<EmbeddingConfig>(), hiddenSizes, outputSize, dropout, activation);
                }
                // From here on, an exception leaves the model to be disposed by Fit.
                pendingModel = model;
                model.to(device);

                // 混合精度設定
                var mixedPrecisionMode = _deviceProvider.GetSelectedMixedPrecisionMode();

                // 検証データTensorの変換
                global::TorchSharp.torch.Tensor? validFeaturesTensor = null;
                global::TorchSharp.torch.Tensor? validLabelsTensor = null;
                try
                {
                    if (ValidationData != null)
                    {
                        var (validFeatures, validLabels) = TensorConverter.FromDataView(ValidationData, _featureColumnName, _labelColumnName);
                        try
                        {
                            // The device copies are disposed by the finally below once training
                            // ends.
                            validFeaturesTensor = validFeatures.to(device);
                            validLabelsTensor = validLabels.to(device);
                        }
                        finally
                        {
                            validFeatures.Dispose();
                            validLabels.Dispose();
                        }
                        Log.Debug("{LogPrefix} 検証データTensor変換完了 - Features: {FeaturesShape}, Labels: {LabelsShape}",
                            logPrefix, validFeaturesTensor.shape, validLabelsTensor.shape);
                    }

                    // 訓練
                    var trainer = new TorchTrainer(_hyperparameters, _taskType, device, TrialIndex, mixedPrecisionMode, EarlyStopping);
                    IProgress<TorchTrainingProgress>? trainerProgress = TrainingProgress;
                    if (UiProgress != null)
                    {
                        // The adapter translates per-step trainer reports into the UI progress
                        // type.
                        trainerProgress = new TorchToTrainingProgressAdapter(UiProgress);
                    }

                    // The training and validation tensors stay owned by this method; the finally
                    // blocks release them after Train returns or throws.
                    var history = trainer.Train(model, xData, yData, validFeaturesTensor, validLabelsTensor, trainerProgress, CancellationToken);

                    // Any CUDA device is reported as "CUDA:0"; every other device type is reported
                    // as "CPU".
                    var deviceUsed = device.type == DeviceType.CUDA ? "CUDA:0" : "CPU";
                    return new TorchSharpWithEmbeddingTransformer(
                        model,
                        _hyperparameters,
                        _featureColumnName,
                        _labelColumnName,
                        _taskType,
                        embeddingConfigs,
                        history,
                        Seed,
                        deviceUsed);
                }
                finally
                {
                    validFeaturesTensor?.Dispose();
                    validLabelsTensor?.Dispose();
                }
            }
            finally
            {
                // xData and yData are replaced by their device copies above, so these calls
                // dispose the device tensors. When the device is not the CPU, the tensors first
                // returned by FromDataView are disposed right after the copy instead.
                xData.Dispose();
                yData.Dispose();
            }

        }

        /// <summary>
        /// モデルインスタンスを生成します（テストでオーバーライド可能）
        /// </summary>
        internal virtual MlpWithEmbeddingModel CreateModel(int inputSize, List<EmbeddingConfig> configs, int[] hiddenSizes, int outputSize, double dropout, string activation)
        {
            return new MlpWithEmbeddingModel(inputSize, configs, hiddenSizes, outputSize, dropout, activation);
        }


        /// <summary>
        /// The input schema is returned unchanged, so no output columns are declared.
        /// </summary>
        public SchemaShape GetOutputSchema(SchemaShape inputSchema)
        {
            return inputSchema;
        }

        /// <summary>
        /// EmbeddingConfigリストが特徴量順序においてFeatureIndexで正しく順序付けされていることを保証する
        /// </summary>
        private List<EmbeddingConfig> BuildEmbeddingConfigs(int totalFeatureSize)
        {
            var result = new List<EmbeddingConfig>();

            // Without statistics there is nothing to mark as categorical.
            if (_transformationStats == null)
            {
                return result;
            }

            // FeatureColumnOrderが設定されている場合はそちらを優先、なければフォールバック
            var featureOrder = _transformationStats.FeatureColumnOrder.Count > 0
                ? _transformationStats.FeatureColumnOrder
                : _transformationStats.ColumnStats.Keys.ToList();

            // Maps each feature name to its position in the feature vector. If a name repeats, the
            // later position overwrites the earlier one.
            var featureIndexMap = new Dictionary<string, int>();
            for (int i = 0; i < featureOrder.Count; i++)
            {
                featureIndexMap[featureOrder[i]] = i;
            }

            // ColumnStatsからカテゴリ列のみを抽出してEmbeddingConfigを構築
            foreach (var (colName, colStats) in _transformationStats.ColumnStats)
            {
                // カテゴリ変数（LabelMapが存在する）列のみを対象とする
                if (colStats.LabelMap == null || colStats.LabelMap.Count == 0)
                {
                    continue;
                }

                // OutputColumnNamesがnullでない最初の項目を優先的に使用する
                var lookupName = colStats.OutputColumnNames?.FirstOrDefault() ?? colName;

                // Columns missing from the feature order are skipped with a warning, so they stay
                // among the dense inputs.
                if (!featureIndexMap.TryGetValue(lookupName, out int featureIndex))
                {
                    Log.Warning("[TorchSharpWithEmbeddingEstimator] カラム '{Column}' (lookup: '{LookupName}') が特徴量順序に見つかりません", colName, lookupName);
                    continue;
                }

                // LabelMapから Category → Index の辞書を構築
                var categoryToIndex = new Dictionary<string, int>();
                // The category count is the LabelMap entry count. For example, a "City" map with 5
                // entries at position 1 gives NumCategories 5 and FeatureIndex 1.
                var numCategories = colStats.LabelMap.Count;
                foreach (var (category, index) in colStats.LabelMap)
                {
                    categoryToIndex[category] = index;
                }

                var config = new EmbeddingConfig
                {
                    ColumnName = colName,
                    NumCategories = numCategories,
                    EmbeddingDim = EmbeddingConfig.CalculateEmbeddingDim(numCategories),
                    CategoryToIndex = categoryToIndex,
                    FeatureIndex = featureIndex
                };

                result.Add(config);
            }

            // Dictionary order is not feature order, so the configs are sorted by their position
            // in the feature vector.
            return result.OrderBy(c => c.FeatureIndex).ToList();
        }

        private static int[] ParseHiddenSizes(string hiddenSizesStr)
        {
            // Null, empty or whitespace input falls back to the default layer sizes.
            if (string.IsNullOrWhiteSpace(hiddenSizesStr))
            {
                return new[] { 128, 64, 32 };
            }

            var sizeStrArray = hiddenSizesStr.Split(',');
            var result = new List<int>();

            foreach (var sizeStr in sizeStrArray)
            {
                // Tokens that do not parse, and values of zero or below, are dropped. "256, x, -4,
                // 64" yields [256, 64].
                if (int.TryParse(sizeStr.Trim(), out int value) && value > 0)
                {
                    result.Add(value);
                }
            }

            // If every token is rejected, as with "a,b", the default sizes are used.
            return result.Count > 0 ? result.ToArray() : new[] { 128, 64, 32 };
        }
    }
}
