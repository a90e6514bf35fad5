/*
 * Trains a TorchSharp multilayer perceptron through the ML.NET estimator contract and hands the
 * trained network to a TorchSharpTransformer. Settings come from the constructor and from
 * Configure or the public properties, which must be set before Fit because FitCore reads them at
 * that point. Fit sets up a CPU thread scope and disposes the model if anything throws before the
 * transformer takes it over. FitCore converts the data to tensors, moves them to the selected
 * device, seeds the random state, builds and trains the model with TorchTrainer, and disposes the
 * feature, label and validation tensors in finally blocks. The adapter at the end turns the
 * trainer's progress into UI progress placed inside the 70–85% band.
 */
using GalreMex.Services.Training.Trainers.TorchSharp.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Training;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using Microsoft.ML;
using GalreMex.Services.Training.Models;
using Serilog;
using TorchSharp;
using IDataView = Microsoft.ML.IDataView;

namespace GalreMex.Services.Training.Trainers.TorchSharp;

/// <summary>
/// TorchSharp MLPモデルのML.NET互換Estimator
/// </summary>
public class TorchSharpEstimator : IEstimator<TorchSharpTransformer>, IConfigurableEstimator
{
    /// <summary>
    /// Supplies the training device, its display name and the mixed-precision mode that is passed
    /// to the trainer.
    /// </summary>
    private readonly ITorchDeviceProvider _deviceProvider;
    /// <summary>
    /// Held by reference and passed unchanged to TorchTrainer and to the resulting transformer;
    /// this class itself reads HiddenSizes, DropoutRate and Activation from it and passes it to
    /// TrainerThreadSettings.
    /// </summary>
    private readonly Dictionary<string, object> _hyperparameters;
    private readonly string _labelColumnName;
    private readonly string _featureColumnName;
    private readonly TaskType _taskType;

    /// <summary>
    /// 学習進捗報告（オプション）
    /// </summary>
    public IProgress<TorchTrainingProgress>? TrainingProgress { get; set; }

    /// <summary>
    /// UIへの進捗報告（オプション、ML.NET標準形式）
    /// </summary>
    public IProgress<TrainingProgress>? UiProgress { get; set; }

    /// <summary>
    /// 試行インデックス（ログ識別用、オプション）
    /// </summary>
    public int? TrialIndex { get; set; }

    /// <summary>
    /// 学習処理のキャンセレーショントークン
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// 乱数シード（再現性確保用）
    /// </summary>
    public int? Seed { get; set; }

    /// <summary>
    /// 検証データ（Early Stopping用、オプション）
    /// </summary>
    public IDataView? ValidationData { get; set; }

    /// <summary>
    /// Early Stopping設定（オプション）
    /// </summary>
    public EarlyStoppingConfig? EarlyStopping { get; set; }

    /// <summary>
    /// 設定情報を適用
    /// </summary>
    /// <param name="config">推定器設定</param>
    public void Configure(EstimatorConfiguration config)
    {
        // Each property is overwritten only when the config carries a value, so absent fields keep
        // earlier settings, and Configure can never reset a property to null.
        if (config.UiProgress != null)
            UiProgress = config.UiProgress;
        if (config.CancellationToken.HasValue)
            CancellationToken = config.CancellationToken.Value;
        if (config.Seed.HasValue)
            Seed = config.Seed;
        if (config.ValidationData != null)
            ValidationData = config.ValidationData;
        if (config.EarlyStopping != null)
            EarlyStopping = config.EarlyStopping;
        if (config.TrialIndex.HasValue)
            TrialIndex = config.TrialIndex;
    }

    /// <summary>
    /// TorchSharpEstimatorのコンストラクタ
    /// </summary>
    public TorchSharpEstimator(
        ITorchDeviceProvider deviceProvider,
        Dictionary<string, object> hyperparameters,
        string labelColumnName = "Label",
        string featureColumnName = "Features",
        TaskType taskType = TaskType.BinaryClassification)
    {
        // Only the device provider and the hyperparameters are null-checked; the column names are
        // stored as given and are first used when Fit converts the data.
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _hyperparameters = hyperparameters ?? throw new ArgumentNullException(nameof(hyperparameters));
        _labelColumnName = labelColumnName;
        _featureColumnName = featureColumnName;
        _taskType = taskType;
    }

    /// <summary>
    /// データでモデルを学習
    /// </summary>
    public TorchSharpTransformer Fit(IDataView input)
    {
        // The thread count comes from the hyperparameters, and the scope stays active until Fit
        // returns or throws, so it covers conversion, training and transformer creation.
        using var _ = TorchCpuThreadScope.Enter(TrainerThreadSettings.GetThreadCount(_hyperparameters), CancellationToken);
        // FitCore writes this through its out parameter as soon as the model exists, so the catch
        // block still sees the model when training throws afterwards.
        MlpModel? pendingModel = null;
        try
        {
            return FitCore(input, out pendingModel);
        }
        catch
        {
            // トレーニング失敗時、まだ TorchSharpTransformer に所有権が渡っていない場合はモデルを破棄する
            pendingModel?.Dispose();
            // A bare throw keeps the original exception and its stack trace after the model is
            // disposed.
            throw;
        }
    }

    private TorchSharpTransformer FitCore(IDataView input, out MlpModel? pendingModel)
    {
        // Starting at null means a failure during data conversion or seeding leaves nothing for
        // Fit to dispose.
        pendingModel = null;

        // With TrialIndex 3 the prefix is "[TorchSharpEstimator][P3]", so logs from parallel
        // trials can be told apart.
        var logPrefix = TrialIndex.HasValue ? $"[TorchSharpEstimator][P{TrialIndex}]" : "[TorchSharpEstimator]";
        Log.Information("{LogPrefix} Fit開始 - FeatureColumn: {Feature}, LabelColumn: {Label}",
            logPrefix, _featureColumnName, _labelColumnName);

        // デバイスの取得
        var device = _deviceProvider.GetSelectedDevice();
        Log.Information("{LogPrefix} デバイス: {Device}", logPrefix, _deviceProvider.GetDeviceDisplayName());

        // DataViewをTensorに変換
        var (features, labels) = TensorConverter.FromDataView(input, _featureColumnName, _labelColumnName);
        Log.Debug("{LogPrefix} Tensor変換完了 - Features: {FeaturesShape}, Labels: {LabelsShape}",
            logPrefix, features.shape, labels.shape);

        // The outer finally disposes whichever tensors features and labels refer to at that
        // moment, including the device copies assigned below.
        try
        {
            // .to()メソッドでデバイス転送
            var deviceFeatures = features.to(device);
            // to() can return the same tensor when it is already on the device; the original is
            // disposed only when a separate copy was made, otherwise the tensor about to be
            // trained on would be disposed.
            if (!ReferenceEquals(deviceFeatures, features)) features.Dispose();
            features = deviceFeatures;
            var deviceLabels = labels.to(device);
            if (!ReferenceEquals(deviceLabels, labels)) labels.Dispose();
            labels = deviceLabels;

            // Dimension 1 of the feature matrix is the number of features per row, which sets the
            // input width of the first layer.
            var inputSize = (int)features.size(1);

            // ハイパーパラメータ取得
            var hiddenSizes = ParseHiddenSizes(
                _hyperparameters.GetValueOrDefault("HiddenSizes", "128,64,32")?.ToString() ?? "128,64,32");
            var dropout = Convert.ToDouble(_hyperparameters.GetValueOrDefault("DropoutRate", 0.2));
            var activation = _hyperparameters.GetValueOrDefault("Activation", "ReLU")?.ToString() ?? "ReLU";

            // 出力サイズは1（二値分類: 単一スコア出力、回帰: 生のスコア出力）
            const int outputSize = 1;

            // Seed初期化（モデル構築前に再現性を確保）
            if (Seed.HasValue)
            {
                // TrialIndexが設定されている場合はベースSeed + TrialIndexを使用（探索の多様性確保）
                var effectiveSeed = TrialIndex.HasValue ? Seed.Value + TrialIndex.Value : Seed.Value;
                // The seed is set before CreateModel so that weight initialization is
                // reproducible; for example Seed 42 with TrialIndex 3 gives 45, and the same pair
                // always gives the same starting weights.
                TorchRandomState.SetSeed(effectiveSeed);
                if (TrialIndex.HasValue)
                    Log.Information("{LogPrefix} 乱数シード設定: {Seed}（ベース: {BaseSeed} + Trial: {Trial}）",
                        logPrefix, effectiveSeed, Seed.Value, TrialIndex.Value);
                else
                    Log.Information("[TorchSharpEstimator] 乱数シード設定: {Seed}（モデル初期化前）", effectiveSeed);
            }
            else if (!TrialIndex.HasValue)
            {
                // Without a seed or trial index, the random state is reseeded so that consecutive
                // runs differ.
                TorchRandomState.RandomizeSeed();
                Log.Information("[TorchSharpEstimator] ランダムシード設定（モデル初期化前、非決定的学習）");
            }
            else
            {
                // With a trial index but no seed the shared random state is left untouched.
                Log.Debug("{LogPrefix} Seed未指定かつTrialIndex設定のためシード設定をスキップ（非決定的並列実行）", logPrefix);
            }

            // モデル作成
            var model = CreateModel(inputSize, hiddenSizes, outputSize, dropout, activation);
            // The model is recorded before moving it to the device, so a failure in to() or in
            // training still leads to its disposal in Fit.
            pendingModel = model;
            model.to(device);

            // 混合精度モードをチェック
            var mixedPrecisionMode = _deviceProvider.GetSelectedMixedPrecisionMode();

            // 検証データの変換（Early Stopping使用時）
            torch.Tensor? validationFeatures = null;
            torch.Tensor? validationLabels = null;
            try
            {
                if (ValidationData != null)
                {
                    var (valFeatures, valLabels) = TensorConverter.FromDataView(ValidationData, _featureColumnName, _labelColumnName);
                    try
                    {
                        validationFeatures = valFeatures.to(device);
                        validationLabels = valLabels.to(device);
                    }
                    finally
                    {
                        valFeatures.Dispose();
                        valLabels.Dispose();
                    }
                    Log.Debug("{LogPrefix} 検証データTensor変換完了 - Features: {FeaturesShape}, Labels: {LabelsShape}",
                        logPrefix, validationFeatures.shape, validationLabels.shape);
                }

                // Trainer作成（モデルと同じdeviceを渡す）
                var trainer = new TorchTrainer(_hyperparameters, _taskType, device, TrialIndex, mixedPrecisionMode, EarlyStopping);

                // UiProgressが設定されている場合はアダプター経由の報告を優先する
                var progressToUse = TrainingProgress;
                // When UiProgress is set, TrainingProgress is ignored and every trainer report
                // goes through the adapter instead.
                if (UiProgress != null)
                {
                    progressToUse = new TorchToTrainingProgressAdapter(UiProgress);
                }

                // The cancellation token is handed to the trainer; cancellation surfaces as an
                // exception that reaches Fit's catch and disposes the model.
                var history = trainer.Train(model, features, labels, validationFeatures, validationLabels, progressToUse, CancellationToken);

                // 学習に使用したデバイス名
                var trainingDeviceName = device.type == DeviceType.CUDA ? "CUDA:0" : "CPU";

                // TorchSharpTransformerを作成
                var transformer = new TorchSharpTransformer(model, _hyperparameters, _featureColumnName, _labelColumnName, _taskType, history, Seed, trainingDeviceName);

                // From here the transformer owns the model; the normal return skips Fit's catch,
                // so the model is not disposed.
                return transformer;
            }
            finally
            {
                // Validation tensors may be null when no validation data was given; they are
                // released after training whether it succeeded or not.
                validationFeatures?.Dispose();
                validationLabels?.Dispose();
            }
        }
        finally
        {
            // The training tensors are only inputs to training and are not kept by the
            // transformer, so they are released on every exit path.
            features.Dispose();
            labels.Dispose();
        }
    }

    /// <summary>
    /// モデルを作成（テスト用にvirtual）
    /// </summary>
    internal virtual MlpModel CreateModel(int inputSize, int[] hiddenSizes, int outputSize, double dropout, string activation)
    {
        // Kept virtual and internal so that a subclass can substitute a different model instance
        // while FitCore's flow stays the same.
        return new MlpModel(inputSize, hiddenSizes, outputSize, dropout, activation);
    }

    /// <summary>
    /// 出力スキーマを取得
    /// </summary>
    public SchemaShape GetOutputSchema(SchemaShape inputSchema)
    {
        // Returns the input schema unchanged, so it does not describe the Score, Probability and
        // PredictedLabel columns that Transform produces.
        return inputSchema;
    }

    /// <summary>
    /// 隠れ層サイズ文字列をパース
    /// </summary>
    private static int[] ParseHiddenSizes(string hiddenSizesStr)
    {
        // For example "256, x, -4, 64" yields [256, 64], while an empty string or "abc" falls back
        // to [128, 64, 32].
        if (string.IsNullOrWhiteSpace(hiddenSizesStr))
        {
            return [128, 64, 32];
        }

        var parts = hiddenSizesStr.Split(',');
        var sizes = new List<int>();

        foreach (var part in parts)
        {
            // Entries are trimmed, and only those that parse as positive integers are kept;
            // non-numeric, zero and negative entries are dropped silently.
            if (int.TryParse(part.Trim(), out var size) && size > 0)
            {
                sizes.Add(size);
            }
        }

        return sizes.Count > 0 ? sizes.ToArray() : [128, 64, 32];
    }
}

/// <summary>
/// TorchTrainingProgressをTrainingProgress（ML.NET標準形式）に変換するアダプター
/// </summary>
internal class TorchToTrainingProgressAdapter : IProgress<TorchTrainingProgress>
{
    /// <summary>
    /// The UI sink that receives the converted reports; it is set once and never replaced.
    /// </summary>
    private readonly IProgress<TrainingProgress> _uiProgress;

    public TorchToTrainingProgressAdapter(IProgress<TrainingProgress> uiProgress)
    {
        _uiProgress = uiProgress;
    }

    public void Report(TorchTrainingProgress value)
    {
        // TrainingProgress報告（UI向け）
        // Training: 70-85%の範囲でマッピング
        // TorchTrainingProgress.ProgressRatioは0-1の範囲なので、
        // Training範囲に合わせて15%の幅でスケール
        var trainingProgressRatio = value.ProgressRatio;
        // Training fills 15% of the overall bar starting at 70%; for example a ratio of 0.5 gives
        // 0.70 + 0.5 × 0.15 = 0.775.
        var overallProgress = 0.70 + trainingProgressRatio * 0.15;

        string message;
        // Batch reports show the epoch, the batch and the running loss, while epoch reports show
        // the training loss and any validation details.
        if (value.IsBatchProgress)
        {
            message = $"学習中... エポック {value.CurrentEpoch}/{value.TotalEpochs}, " +
                     $"バッチ {value.CurrentBatch}/{value.TotalBatches}, " +
                     $"Loss: {value.Loss:F4}";
        }
        else
        {
            message = $"エポック {value.CurrentEpoch}/{value.TotalEpochs} 完了, " +
                     $"訓練Loss: {value.Loss:F4}";

            // Early Stopping使用時は検証Lossも表示
            if (value.ValidationLoss.HasValue)
            {
                message += $", 検証Loss: {value.ValidationLoss.Value:F4}";
            }

            // The count of epochs without improvement is appended only when a best validation loss
            // also exists, meaning early stopping is tracking progress.
            if (value.EpochsWithoutImprovement.HasValue && value.BestValidationLoss.HasValue)
            {
                message += $" (改善なし: {value.EpochsWithoutImprovement}エポック)";
            }
        }

        // PhaseProgress keeps the raw 0–1 ratio of the training phase, while OverallProgress holds
        // the rescaled value.
        var trainingProgress = new TrainingProgress
        {
            Phase = TrainingPhase.Training,
            PhaseProgress = trainingProgressRatio,
            OverallProgress = overallProgress,
            Message = message
        };

        _uiProgress.Report(trainingProgress);
    }
}
