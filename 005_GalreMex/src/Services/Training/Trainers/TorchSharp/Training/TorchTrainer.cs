/*
 * Trains a tensor-to-tensor module with Adam on minibatches that are reshuffled every epoch, after
 * moving the data to the configured device. Loss functions are chosen by task type: binary
 * cross-entropy on logits, mean squared error, or cross-entropy. Optionally the model runs in half
 * precision, with a manual gradient scaler for Float16. When validation tensors are given, the
 * validation loss is measured after every epoch. With early stopping enabled, the best weights are
 * checkpointed to a temporary file and restored when patience runs out. Progress is reported per
 * batch and per epoch, and a TrainingHistory of losses is returned.
 */
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers.TorchSharp.Utils;
using Serilog;
using TorchSharp;
using static TorchSharp.torch;
using TorchNn = TorchSharp.torch.nn;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Training;

public class TorchTrainer
{
    private readonly double _learningRate;
    private readonly int _batchSize;
    private readonly int _epochs;
    private readonly double _weightDecay;
    private readonly TaskType _taskType;
    private readonly int? _trialIndex;
    private readonly Device _device;
    private readonly MixedPrecisionMode _mixedPrecisionMode;
    private readonly EarlyStoppingConfig? _earlyStopping;
    private readonly double? _positiveClassWeight;

    public TorchTrainer(
        Dictionary<string, object> hyperparameters,
        TaskType taskType,
        Device device,
        int? trialIndex = null,
        MixedPrecisionMode mixedPrecisionMode = MixedPrecisionMode.Disabled,
        EarlyStoppingConfig? earlyStopping = null)
    {
        // Each value goes through Convert, so boxed numbers of other types are accepted. Missing
        // keys fall back to learning rate 0.001, batch size 64, 50 epochs and weight decay 0.0001.
        _learningRate = Convert.ToDouble(hyperparameters.GetValueOrDefault("LearningRate", 0.001));
        _batchSize = Convert.ToInt32(hyperparameters.GetValueOrDefault("BatchSize", 64));
        _epochs = Convert.ToInt32(hyperparameters.GetValueOrDefault("Epochs", 50));
        _weightDecay = Convert.ToDouble(hyperparameters.GetValueOrDefault("WeightDecay", 0.0001));
        _taskType = taskType;
        _trialIndex = trialIndex;
        _device = device;
        _mixedPrecisionMode = mixedPrecisionMode;
        _earlyStopping = earlyStopping;

        // クラス不均衡対応（二値分類 - BCE用pos_weight）
        // TorchSharp 0.105ではnn.Functional.bce_with_logits_loss + weightがサポートされていないため、
        // pos_weight方式は現時点では使用不可。ここでWarningログを出力する。
        if (Convert.ToBoolean(hyperparameters.GetValueOrDefault("UseUnbalancedClassHandling", false))
            && taskType == TaskType.BinaryClassification)
        {
            var positiveClassRatio = hyperparameters.TryGetValue("PositiveClassRatio", out var ratio)
                ? Convert.ToDouble(ratio)
                : (double?)null;

            // Only ratios strictly between 0 and 1 are used. For example, a ratio of 0.2 gives (1
            // − 0.2) / 0.2 = 4.0, which is logged and then set back to null.
            if (positiveClassRatio.HasValue && positiveClassRatio.Value > 0 && positiveClassRatio.Value < 1)
            {
                // pos_weight = 負例数 / 正例数 = (1 - ratio) / ratio
                _positiveClassWeight = (1 - positiveClassRatio.Value) / positiveClassRatio.Value;
                Log.Warning(
                    "[TorchTrainer] クラス不均衡対応はTorchSharp 0.105では未対応 - 正例比率: {Ratio:P1}, 計算されたpos_weight: {PosWeight:F3}（適用されません）",
                    positiveClassRatio.Value,
                    _positiveClassWeight.Value);
                // TorchSharp 0.105ではpos_weightがサポートされていないため、警告後にnullにリセット
                _positiveClassWeight = null;
            }
        }
    }

    /// <summary>
    /// The first dimension of features is the sample count, and labels must follow the same order.
    /// Validation is used only when both valFeatures and valLabels are supplied.
    /// </summary>
    public TrainingHistory Train(
        TorchNn.Module<Tensor, Tensor> model,
        Tensor features,
        Tensor labels,
        Tensor? valFeatures = null,
        Tensor? valLabels = null,
        IProgress<TorchTrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var history = new TrainingHistory();
        var numSamples = features.size(0);
        // Rounds up so a partial last batch is kept. For example, 1000 samples with batch size 64
        // gives 15.625, which becomes 16 batches, the last holding 40 samples. With zero samples
        // there are no batches and each epoch's average becomes 0/0.
        var numBatches = (int)Math.Ceiling((double)numSamples / _batchSize);
        var trialInfo = _trialIndex.HasValue ? $"[TorchTrainer][P{_trialIndex}]" : "[TorchTrainer]";
        var deviceName = _device.type == DeviceType.CUDA ? "CUDA:0" : "CPU";
        var precisionName = MixedPrecisionConfig.GetDisplayName(_mixedPrecisionMode);
        var tensorCoreInfo = MixedPrecisionConfig.UsesTensorCore(_mixedPrecisionMode) ? " TensorCore有効" : "";
        var hasValidation = valFeatures is not null && valLabels is not null;
        var validationInfo = hasValidation ? $", 検証サンプル数: {valFeatures!.size(0)}" : "";
        var earlyStoppingInfo = _earlyStopping?.Enabled == true && hasValidation
            ? $", EarlyStopping: Patience={_earlyStopping.Patience}"
            : "";

        Log.Information("{LogPrefix} 学習開始 - デバイス: {Device}, 精度: {Precision}{TensorCore}, サンプル数: {Samples}, バッチサイズ: {BatchSize}, エポック数: {Epochs}, バッチ数: {Batches}{ValidationInfo}{EarlyStoppingInfo}", trialInfo, deviceName, precisionName, tensorCoreInfo, numSamples, _batchSize, _epochs, numBatches, validationInfo, earlyStoppingInfo);

        // デバイス移動（using文でスコープ終了時に自動破棄）
        using var deviceFeatures = features.to(_device);
        using var deviceLabels = labels.to(_device);
        // A using declaration with a null value is allowed, so these variables simply stay null
        // when there is no validation data.
        using var deviceValFeatures = hasValidation ? valFeatures!.to(_device) : null;
        using var deviceValLabels = hasValidation ? valLabels!.to(_device) : null;

        // 以降はこのメソッド内のみで使用するため、ローカル変数として上書き
        features = deviceFeatures;
        labels = deviceLabels;
        valFeatures = deviceValFeatures;
        valLabels = deviceValLabels;

        // オプティマイザと損失関数を作成
        if (_mixedPrecisionMode != MixedPrecisionMode.Disabled)
        {
            // FP16/BF16: モデルを指定精度に変換
            var modelDtype = MixedPrecisionConfig.GetScalarType(_mixedPrecisionMode);
            // Converts the caller's model in place; it keeps this dtype after Train returns.
            model.to(modelDtype);
            Log.Information("{LogPrefix} モデルを{Dtype}に変換しました", trialInfo, precisionName);
        }

        // Created after the dtype conversion, so the optimizer is built over the parameters in
        // their final dtype.
        using var optimizer = CreateOptimizer(model);
        using var lossFunction = CreateLossFunction();

        // Early Stopping用の状態を初期化
        var bestValidationLoss = double.MaxValue;
        var epochsWithoutImprovement = 0;
        string? bestModelPath = null;
        if (_earlyStopping?.Enabled == true && hasValidation)
        {
            // 一時ファイルパスを生成（試行ごとに一意）
            bestModelPath = Path.Combine(Path.GetTempPath(), $"torch_best_model_{Guid.NewGuid():N}.pt");
        }

        // BFloat16モードでは GradScaler は不要（オーバーフローリスクが低いため）
        ManualGradScaler? gradScaler = null;
        // Only Float16 gets a scaler; BFloat16 runs the plain backward and step path below.
        if (_mixedPrecisionMode == MixedPrecisionMode.Float16)
        {
            // 手動でスケーリングを制御するGradScalerを作成
            // initialScale=65536, growthFactor=2, backoffFactor=0.5, growthInterval=2000
            gradScaler = new ManualGradScaler(65536f, 2.0f, 0.5f, 2000);
            Log.Information("{LogPrefix} ManualGradScaler有効 - 初期スケール: {Scale}", trialInfo, gradScaler.Scale);
        }

        try
        {
            // Training mode makes dropout active and lets batch normalisation use batch
            // statistics.
            model.train();

            for (var epoch = 0; epoch < _epochs; epoch++)
            {
                // キャンセルチェックポイント - エポック開始時
                cancellationToken.ThrowIfCancellationRequested();

                var epochLoss = 0.0;
                var processedSamples = 0;
                var skippedBatches = 0;

                // シャッフルのためのインデックス
                using var indices = torch.randperm(numSamples);
                using var deviceIndices = indices.to(_device);
                using var shuffledFeatures = features.index_select(0, deviceIndices);
                using var shuffledLabels = labels.index_select(0, deviceIndices);

                for (var batch = 0; batch < numBatches; batch++)
                {
                    // キャンセルチェックポイント - バッチ開始時
                    cancellationToken.ThrowIfCancellationRequested();

                    var startIdx = batch * _batchSize;
                    // Clamps the last batch. For example, with 1000 samples and batch size 64,
                    // batch 15 starts at 960 and its end is cut from 1024 to 1000.
                    var endIdx = Math.Min(startIdx + _batchSize, (int)numSamples);

                    using var batchFeatures = shuffledFeatures.slice(0, startIdx, endIdx, 1);
                    using var batchLabels = shuffledLabels.slice(0, startIdx, endIdx, 1);

                    // Gradients accumulate across backward calls, so they are cleared before each
                    // batch.
                    optimizer.zero_grad();

                    // 入力をdtypeに変換（モデルもdtypeに変換済みのため）
                    Tensor modelInput;
                    if (_mixedPrecisionMode != MixedPrecisionMode.Disabled)
                    {
                        var fastDtype = MixedPrecisionConfig.GetScalarType(_mixedPrecisionMode);
                        // Inputs are cast to match the converted model's dtype. This creates a new
                        // tensor, which the finally block disposes.
                        modelInput = batchFeatures.to(fastDtype);
                    }
                    else
                    {
                        modelInput = batchFeatures;
                    }

                    try
                    {
                        // Note: modelInputが元のbatchFeaturesと異なるオブジェクトの場合のみdispose
                        using (var outputs = model.forward(modelInput))
                        {
                            // 出力を Float32 に変換（loss計算は Float32 で行う）
                            using var outputsFloat = outputs.to(ScalarType.Float32);
                            // 出力を1次元に変換 [batch, 1] -> [batch]
                            using var outputs1d = outputsFloat.squeeze(-1);

                            // 損失計算
                            Tensor loss;
                            if (_taskType == TaskType.BinaryClassification)
                            {
                                using var targets = batchLabels.to(ScalarType.Float32);
                                loss = lossFunction.call(outputs1d, targets);
                            }
                            else
                            {
                                // CrossEntropyLoss takes Int64 class indices; regression targets
                                // stay Float32.
                                using var targets = batchLabels.to(_taskType == TaskType.MulticlassClassification ? ScalarType.Int64 : ScalarType.Float32);
                                loss = lossFunction.call(outputs1d, targets);
                            }

                            using (loss)
                            {
                                // The scalar is read before backward so the loss value is recorded
                                // even if the scaled step is skipped.
                                var lossValue = loss.item<float>();

                                // 勾配計算
                                if (gradScaler != null)
                                {
                                    // 混合精度: スケーリングされたlossで勾配計算
                                    using var scaledLoss = gradScaler.ScaleLoss(loss);
                                    scaledLoss.backward();

                                    // 勾配をアンスケールと例外検出
                                    gradScaler.UnscaleGradients(model.parameters(recurse: true));

                                    // Step - 例外検出時はスキップ
                                    if (!gradScaler.Step(optimizer))
                                    {
                                        skippedBatches++;
                                        // 例外発生時は勾配をゼロにリセット
                                        gradScaler.ZeroGradientsIfInfinity(model.parameters(recurse: true));
                                    }

                                    // Update scale
                                    gradScaler.Update();
                                }
                                else
                                {
                                    // 通常のFP32学習
                                    loss.backward();
                                    optimizer.step();
                                }

                                // Weights by batch size so the epoch average is per sample. For
                                // example, losses 0.5 on 64 samples and 0.8 on 40 samples give (32
                                // + 32) / 104 ≈ 0.615. Skipped batches still add their loss.
                                epochLoss += lossValue * (endIdx - startIdx);
                            }
                        } // using文 end: outputs は Dispose される
                    }
                    finally
                    {
                        // The reference check ensures only the casted copy is disposed;
                        // batchFeatures is released by its own using.
                        if (_mixedPrecisionMode != MixedPrecisionMode.Disabled && (object)modelInput != batchFeatures)
                        {
                            modelInput.Dispose();
                        }
                    }

                    processedSamples += (endIdx - startIdx);

                    // プログレス報告
                    if (progress != null && (batch % 10 == 0 || batch == numBatches - 1))
                    {
                        // Counts finished batches over the whole run. For example, in the second
                        // epoch (index 1), batch index 3 with 16 batches and 50 epochs gives (16 +
                        // 4) / 800 = 0.025.
                        var currentProgress = epoch * numBatches + batch + 1;
                        var totalProgress = _epochs * numBatches;

                        progress.Report(new TorchTrainingProgress
                        {
                            CurrentEpoch = epoch + 1,
                            TotalEpochs = _epochs,
                            CurrentBatch = batch + 1,
                            TotalBatches = numBatches,
                            Loss = epochLoss / processedSamples,
                            ProgressRatio = (double)currentProgress / totalProgress,
                            ProcessedSamples = processedSamples,
                            TotalSamples = numSamples,
                            IsBatchProgress = true,
                            MixedPrecisionMode = _mixedPrecisionMode,
                            LossScale = gradScaler?.Scale
                        });
                    }
                }

                var avgLoss = epochLoss / processedSamples;
                history.Losses.Add(avgLoss);

                // 検証データでの損失計算（torch.no_gradで勾配追跡なし）
                double? validationLoss = null;
                if (hasValidation)
                {
                    // Evaluation mode turns dropout off and makes batch normalisation use running
                    // statistics. Training mode is restored right after, before the next epoch.
                    model.eval();
                    using (torch.no_grad())
                    {
                        validationLoss = CalculateValidationLoss(model, valFeatures!, valLabels!, lossFunction);
                        history.ValidationLosses.Add(validationLoss.Value);
                    }
                    model.train();

                    // Early Stopping判定
                    if (_earlyStopping?.Enabled == true)
                    {
                        // An improvement resets the counter, records the 1-based epoch and
                        // overwrites the checkpoint file with the current weights.
                        if (_earlyStopping.HasImproved(bestValidationLoss, validationLoss.Value))
                        {
                            bestValidationLoss = validationLoss.Value;
                            epochsWithoutImprovement = 0;
                            history.BestEpoch = epoch + 1;
                            history.BestValidationLoss = validationLoss.Value;

                            // ベストモデルを保存
                            if (bestModelPath != null)
                            {
                                model.save(bestModelPath);
                                Log.Debug(
                                    "{LogPrefix} ベストモデルを保存 - エポック: {Epoch}, 検証Loss: {ValLoss:F6}",
                                    trialInfo,
                                    epoch + 1,
                                    validationLoss.Value);
                            }
                        }
                        else
                        {
                            epochsWithoutImprovement++;

                            // For example, with Patience 5, five consecutive epochs without
                            // improvement end training. The break leaves the epoch loop before
                            // this epoch's log line and epoch-level progress report.
                            if (epochsWithoutImprovement >= _earlyStopping.Patience)
                            {
                                Log.Information(
                                    "{LogPrefix} Early Stopping: {Patience}エポック改善なし - ベストエポック: {BestEpoch}, ベスト検証Loss: {BestValLoss:F6}",
                                    trialInfo,
                                    _earlyStopping.Patience,
                                    history.BestEpoch,
                                    bestValidationLoss);

                                history.StoppedEarly = true;

                                // ベストモデルを復元
                                if (bestModelPath != null && File.Exists(bestModelPath))
                                {
                                    // Reloads the weights saved at the best epoch. Without a stop,
                                    // the model keeps the weights of the final epoch instead.
                                    model.load(bestModelPath);
                                    Log.Debug("{LogPrefix} ベストモデルを復元しました - エポック: {BestEpoch}", trialInfo, history.BestEpoch);
                                }

                                break;
                            }
                        }
                    }
                }

                // Skipped-batch counts and the loss scale are logged only when at least one
                // Float16 step was skipped in this epoch.
                if (skippedBatches > 0)
                {
                    if (validationLoss != null)
                    {
                        Log.Debug(
                            "{LogPrefix} エポック {Epoch}/{Total} 完了 - Loss: {Loss:F6}, ValLoss: {ValLoss:F6}, スキップ: {Skipped}回, Scale: {Scale}",
                            trialInfo,
                            epoch + 1,
                            _epochs,
                            avgLoss,
                            validationLoss.Value,
                            skippedBatches,
                            gradScaler?.Scale);
                    }
                    else
                    {
                        Log.Debug(
                            "{LogPrefix} エポック {Epoch}/{Total} 完了 - Loss: {Loss:F6}, スキップ: {Skipped}回, Scale: {Scale}",
                            trialInfo,
                            epoch + 1,
                            _epochs,
                            avgLoss,
                            skippedBatches,
                            gradScaler?.Scale);
                    }
                }
                else
                {
                    if (validationLoss != null)
                    {
                        Log.Debug(
                            "{LogPrefix} エポック {Epoch}/{Total} 完了 - Loss: {Loss:F6}, ValLoss: {ValLoss:F6}",
                            trialInfo,
                            epoch + 1,
                            _epochs,
                            avgLoss,
                            validationLoss.Value);
                    }
                    else
                    {
                        Log.Debug(
                            "{LogPrefix} エポック {Epoch}/{Total} 完了 - Loss: {Loss:F6}",
                            trialInfo,
                            epoch + 1,
                            _epochs,
                            avgLoss);
                    }
                }

                if (progress != null)
                {
                    // Epoch-level report. Here ProgressRatio is computed from epochs rather than
                    // batches, and IsBatchProgress is false.
                    progress.Report(new TorchTrainingProgress
                    {
                        CurrentEpoch = epoch + 1,
                        TotalEpochs = _epochs,
                        CurrentBatch = numBatches,
                        TotalBatches = numBatches,
                        Loss = avgLoss,
                        ProgressRatio = (double)(epoch + 1) / _epochs,
                        ProcessedSamples = numSamples,
                        TotalSamples = numSamples,
                        IsBatchProgress = false,
                        MixedPrecisionMode = _mixedPrecisionMode,
                        LossScale = gradScaler?.Scale,
                        ValidationLoss = validationLoss,
                        BestValidationLoss = _earlyStopping?.Enabled == true && hasValidation ? bestValidationLoss : null,
                        EpochsWithoutImprovement = _earlyStopping?.Enabled == true && hasValidation ? epochsWithoutImprovement : null
                    });
                }
            }

            // The same history instance fills across epochs. It holds one training loss per
            // completed epoch, plus validation losses when validation was given.
            return history;
        }
        finally
        {
            // ベストモデル一時ファイルのクリーンアップ
            gradScaler?.Dispose();

            if (bestModelPath != null && File.Exists(bestModelPath))
            {
                try
                {
                    File.Delete(bestModelPath);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "{LogPrefix} ベストモデルの一時ファイル削除に失敗", trialInfo);
                }
            }
        }
    }

    /// <summary>
    /// An overridable hook. It uses Adam with the configured learning rate and weight decay, fixed
    /// betas 0.9 and 0.999, and eps 1e-8.
    /// </summary>
    internal virtual torch.optim.Optimizer CreateOptimizer(TorchNn.Module<Tensor, Tensor> model)
    {
        return optim.Adam(model.parameters(),
            lr: _learningRate,
            beta1: 0.9,
            beta2: 0.999,
            eps: 1e-8,
            weight_decay: _weightDecay,
            amsgrad: false);
    }

    /// <summary>
    /// Binary classification uses BCEWithLogitsLoss, so the model is expected to emit raw logits.
    /// Unknown task types fall back to mean squared error.
    /// </summary>
    internal virtual TorchNn.Module<Tensor, Tensor, Tensor> CreateLossFunction()
    {
        return _taskType switch
        {
            TaskType.BinaryClassification => CreateBinaryClassificationLoss(),
            TaskType.Regression => TorchNn.MSELoss(reduction: TorchNn.Reduction.Mean),
            TaskType.MulticlassClassification => TorchNn.CrossEntropyLoss(reduction: TorchNn.Reduction.Mean),
            _ => TorchNn.MSELoss(reduction: TorchNn.Reduction.Mean)
        };
    }

    /// <summary>
    /// Built without pos_weight or per-sample weights, so every example counts equally.
    /// </summary>
    private TorchNn.Module<Tensor, Tensor, Tensor> CreateBinaryClassificationLoss()
    {
        // TorchSharp 0.105ではnn.Functional.bce_with_logits_loss + weightがサポートされていない
        // そのため、pos_weightは現時点では使用不可

        // 標準のBCEWithLogitsLoss
        return TorchNn.BCEWithLogitsLoss(reduction: TorchNn.Reduction.Mean);
    }

    /// <summary>
    /// 検証データでの損失を計算（torch.no_grad()コンテキスト内で呼ばれることを想定）
    /// </summary>
    /// <param name="model">学習済みモデル</param>
    /// <param name="valFeatures">検証データの特徴量</param>
    /// <param name="valLabels">検証データのラベル</param>
    /// <param name="lossFunction">損失関数</param>
    /// <returns>検証損失（float32 -> double変換済み）</returns>
    private double CalculateValidationLoss(
        TorchNn.Module<Tensor, Tensor> model,
        Tensor valFeatures,
        Tensor valLabels,
        TorchNn.Module<Tensor, Tensor, Tensor> lossFunction)
    {
        // dtypeを合わせて検証フォワード
        Tensor testInput;
        if (_mixedPrecisionMode != MixedPrecisionMode.Disabled)
        {
            var fastDtype = MixedPrecisionConfig.GetScalarType(_mixedPrecisionMode);
            testInput = valFeatures.to(fastDtype);
        }
        else
        {
            testInput = valFeatures;
        }

        try
        {
            using var outputs = model.forward(testInput);
            // 出力を Float32 に変換してから squeeze（dtype不整合防止）
            using var outputsFloat32 = outputs.to(ScalarType.Float32);
            using var outputs1d = outputsFloat32.squeeze(-1);

            Tensor valLoss;
            if (_taskType == TaskType.BinaryClassification)
            {
                // Labels are cast to Float32 except for multiclass, where CrossEntropyLoss takes
                // Int64 class indices.
                using var targets = valLabels.to(ScalarType.Float32);
                valLoss = lossFunction.call(outputs1d, targets);
            }
            else
            {
                using var targets = valLabels.to(_taskType == TaskType.MulticlassClassification ? ScalarType.Int64 : ScalarType.Float32);
                valLoss = lossFunction.call(outputs1d, targets);
            }

            using (valLoss)
            {
                return valLoss.item<float>();
            }
        }
        finally
        {
            // Same ownership rule as in training: only a casted copy is disposed, never the
            // caller's tensor.
            if (_mixedPrecisionMode != MixedPrecisionMode.Disabled && (object)testInput != valFeatures)
            {
                testInput.Dispose();
            }
        }
    }
}

/// <summary>
/// One snapshot of training state. IsBatchProgress separates per-batch reports from end-of-epoch
/// reports, and LossScale is null unless Float16 scaling is active.
/// </summary>
public class TorchTrainingProgress
{
    public required int CurrentEpoch { get; init; }
    public required int TotalEpochs { get; init; }
    public required int CurrentBatch { get; init; }
    public required int TotalBatches { get; init; }
    public required double Loss { get; init; }
    public required double ProgressRatio { get; init; }

    public long ProcessedSamples { get; init; }
    public long TotalSamples { get; init; }
    public bool IsBatchProgress { get; init; }
    public MixedPrecisionMode MixedPrecisionMode { get; init; }
    public float? LossScale { get; init; }

    /// <summary>検証データでの損失（Early Stopping有効時またはValidation指定時）</summary>
    public double? ValidationLoss { get; init; }

    /// <summary>ベスト検証Loss（Early Stopping有効時のみ）</summary>
    public double? BestValidationLoss { get; init; }

    /// <summary>改善がないエポック数（Early Stopping有効時のみ）</summary>
    public int? EpochsWithoutImprovement { get; init; }
}
