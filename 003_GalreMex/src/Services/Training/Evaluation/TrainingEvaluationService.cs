/*
 * Scores a trained ML.NET model on up to three datasets and can also measure permutation feature
 * importance (PFI) on the training view. Evaluate and EvaluateAsync run the same sequence: each
 * non-null dataset goes through the model, EvaluateSingle turns the prediction view into an
 * EvaluationMetrics by task type, a train/validation gap check may log a warning, and then PFI
 * runs. PFI takes one of two routes. Without a grouping map, ML.NET's own per-slot PFI runs in
 * TryGetFeatureImportance. With a slot grouping map, a hand-written loop copies the training rows
 * into arrays, shuffles all slots of one group together and rescores each shuffle through
 * ComputeMetricFromArrays. EvaluateAsync also reports progress on a 0 to 1 scale and lets a
 * cancellation token abandon PFI.
 */
using System.Diagnostics;
using Microsoft.ML;
using Microsoft.ML.Data;
using GalreMex.Services.Training.Evaluation.Models;
using GalreMex.Services.Training.Models;
using Serilog;

namespace GalreMex.Services.Training.Evaluation;

/// <summary>
/// モデル評価サービス
/// </summary>
public class TrainingEvaluationService : ITrainingEvaluationService
{
    /// <summary>
    /// モデルを評価する
    /// </summary>
    public EvaluationResult Evaluate(
        MLContext mlContext,
        ITransformer model,
        ITransformer? fittedPreprocessor,
        IDataView? trainData,
        IDataView? validationData,
        IDataView? testData,
        TaskType taskType,
        string labelColumnName,
        List<string> featureColumns,
        bool supportsFeatureImportance,
        Dictionary<string, List<string>>? featureGroupMapping = null)
    {
        // One result object collects every dataset's metrics; a section whose input is null leaves
        // its property null, and the gap check below tests for that.
        var result = new EvaluationResult();
        // One stopwatch is reused for every timed section; Restart clears the previous reading
        // each time.
        var sw = new Stopwatch();

        // 訓練データの評価
        if (trainData != null)
        {
            Log.Information("[Evaluate] 訓練データ評価 開始...");
            sw.Restart();
            // Training and validation views go straight into the model, so they must already carry
            // the preprocessed columns the model reads.
            var trainPredictions = model.Transform(trainData);
            result.TrainMetrics = EvaluateSingle(mlContext, trainPredictions, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[Evaluate] 訓練データ評価 完了（{ElapsedMs} ms） - PrimaryMetric: {Metric}",
                sw.ElapsedMilliseconds, result.TrainMetrics.GetPrimaryMetric());
        }

        // 検証データの評価
        if (validationData != null)
        {
            Log.Information("[Evaluate] 検証データ評価 開始...");
            sw.Restart();
            var valPredictions = model.Transform(validationData);
            result.ValidationMetrics = EvaluateSingle(mlContext, valPredictions, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[Evaluate] 検証データ評価 完了（{ElapsedMs} ms） - PrimaryMetric: {Metric}",
                sw.ElapsedMilliseconds, result.ValidationMetrics.GetPrimaryMetric());
        }

        // テストデータの評価
        if (testData != null)
        {
            Log.Information("[Evaluate] テストデータ評価 開始...");
            sw.Restart();
            // Only the test view passes through fittedPreprocessor before the model. The
            // null-forgiving operator only silences the compiler, so a non-null testData with a
            // null preprocessor throws NullReferenceException here.
            var testTransformed = fittedPreprocessor!.Transform(testData);
            var testPredictions = model.Transform(testTransformed);
            result.TestMetrics = EvaluateSingle(mlContext, testPredictions, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[Evaluate] テストデータ評価 完了（{ElapsedMs} ms） - PrimaryMetric: {Metric}",
                sw.ElapsedMilliseconds, result.TestMetrics.GetPrimaryMetric());
        }

        // 過学習チェック
        if (result.TrainMetrics != null && result.ValidationMetrics != null)
        {
            var trainPrimary = result.TrainMetrics.GetPrimaryMetric();
            var valPrimary = result.ValidationMetrics.GetPrimaryMetric();
            // Raw difference of the two primary metrics. For example, train 0.92 and validation
            // 0.85 give a gap of 0.07, which is above the 0.05 threshold, so a warning is logged.
            // This check only logs and changes nothing in the result.
            var gap = trainPrimary - valPrimary;

            // AUCなど高いほど良い指標の場合
            if (gap > 0.05)
            {
                Log.Warning("[TrainingEvaluationService] 過学習の可能性: Train={Train:F4}, Val={Val:F4}, 差={Gap:F4}",
                    trainPrimary, valPrimary, gap);
            }
        }

        // Feature Importance（訓練データで計算）
        if (supportsFeatureImportance && trainData != null)
        {
            Log.Information("[Evaluate] PFI計算 開始...");
            sw.Restart();
            // A non-null mapping selects the group-level custom PFI, which treats all slots of one
            // original feature as a single unit; otherwise ML.NET scores each slot on its own.
            if (featureGroupMapping != null)
            {
                // CategoricalHash列がある場合: スロットレベルPFI → 元特徴量集計
                result.FeatureImportance = TryGetFeatureImportanceByOriginalFeature(
                    mlContext, model, trainData, taskType, labelColumnName, featureColumns, featureGroupMapping);
            }
            else
            {
                // Both PFI routes catch their own exceptions and return null, so a PFI failure
                // leaves FeatureImportance null instead of failing the evaluation.
                result.FeatureImportance = TryGetFeatureImportance(
                    mlContext, model, trainData, taskType, labelColumnName, featureColumns);
            }
            sw.Stop();
            Log.Information("[Evaluate] PFI計算 完了（{ElapsedMs} ms）", sw.ElapsedMilliseconds);
        }

        return result;
    }

    /// <summary>
    /// モデルを非同期で評価する（FeatureImportance計算は進捗通知付き）
    /// </summary>
    public async Task<EvaluationResult> EvaluateAsync(
        MLContext mlContext,
        ITransformer model,
        ITransformer? fittedPreprocessor,
        IDataView? trainData,
        IDataView? validationData,
        IDataView? testData,
        TaskType taskType,
        string labelColumnName,
        List<string> featureColumns,
        bool supportsFeatureImportance,
        Action<string, double>? onProgress = null,
        CancellationToken pfiCancellationToken = default,
        Dictionary<string, List<string>>? featureGroupMapping = null)
    {
        var result = new EvaluationResult();
        var sw = new Stopwatch();

        // 訓練データの評価
        if (trainData != null)
        {
            // Progress values mark fixed stages: 0, 0.2, 0.4 and 0.6 for the steps below, 0.7 to
            // 1.0 during PFI, and 1.0 at the end.
            onProgress?.Invoke("訓練データ評価中...", 0);
            Log.Information("[EvaluateAsync] 訓練データ評価 開始...");
            sw.Restart();
            var trainPredictions = model.Transform(trainData);
            result.TrainMetrics = EvaluateSingle(mlContext, trainPredictions, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[EvaluateAsync] 訓練データ評価 完了（{ElapsedMs} ms） - PrimaryMetric: {Metric}",
                sw.ElapsedMilliseconds, result.TrainMetrics.GetPrimaryMetric());
        }

        // 検証データの評価
        if (validationData != null)
        {
            onProgress?.Invoke("検証データ評価中...", 0.2);
            Log.Information("[EvaluateAsync] 検証データ評価 開始...");
            sw.Restart();
            var valPredictions = model.Transform(validationData);
            result.ValidationMetrics = EvaluateSingle(mlContext, valPredictions, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[EvaluateAsync] 検証データ評価 完了（{ElapsedMs} ms） - PrimaryMetric: {Metric}",
                sw.ElapsedMilliseconds, result.ValidationMetrics.GetPrimaryMetric());
        }

        // テストデータの評価
        if (testData != null)
        {
            onProgress?.Invoke("テストデータ評価中...", 0.4);
            Log.Information("[EvaluateAsync] テストデータ評価 開始...");
            sw.Restart();
            // As in Evaluate, only test rows are preprocessed here, so a non-null testData needs a
            // non-null fittedPreprocessor.
            var testTransformed = fittedPreprocessor!.Transform(testData);
            var testPredictions = model.Transform(testTransformed);
            result.TestMetrics = EvaluateSingle(mlContext, testPredictions, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[EvaluateAsync] テストデータ評価 完了（{ElapsedMs} ms） - PrimaryMetric: {Metric}",
                sw.ElapsedMilliseconds, result.TestMetrics.GetPrimaryMetric());
        }

        // 過学習チェック
        if (result.TrainMetrics != null && result.ValidationMetrics != null)
        {
            onProgress?.Invoke("過学習チェック中...", 0.6);
            var trainPrimary = result.TrainMetrics.GetPrimaryMetric();
            var valPrimary = result.ValidationMetrics.GetPrimaryMetric();
            var gap = trainPrimary - valPrimary;

            // Same 0.05 threshold on the raw gap as in Evaluate; it only logs.
            if (gap > 0.05)
            {
                Log.Warning("[EvaluateAsync] 過学習の可能性: Train={Train:F4}, Val={Val:F4}, 差={Gap:F4}",
                    trainPrimary, valPrimary, gap);
            }
        }

        // Feature Importance（訓練データで計算）
        if (supportsFeatureImportance && trainData != null)
        {
            // 実際の元特徴量数を計算（グルーピングモードの場合は元特徴量数）
            int actualFeatureCount = featureGroupMapping != null
                ? BuildFeatureGroups(featureColumns, featureGroupMapping).Count
                : featureColumns.Count;
            // The factor 3 matches the three permutations both PFI routes use, and the baseline
            // run is not counted. With grouping the count is of groups: for example, 40 slot
            // columns folded into 12 groups announce 36 evaluations.
            int totalEvaluations = actualFeatureCount * 3;
            onProgress?.Invoke($"特徴量重要度計算中 ({actualFeatureCount}特徴量 × 3回 = {totalEvaluations}回評価)...", 0.7);
            Log.Information("[EvaluateAsync] PFI計算 開始...");
            sw.Restart();
            // A token that is already cancelled skips PFI outright, leaving FeatureImportance null
            // without starting any task.
            if (pfiCancellationToken.IsCancellationRequested)
            {
                Log.Information("[EvaluateAsync] PFI計算がスキップされました（開始前にキャンセル済み）");
                result.FeatureImportance = null;
            }
            else
            {
                // PFI runs on the thread pool so this method can await it against the cancellation
                // signal. Only the grouped route receives the token and the progress callback; the
                // ML.NET route runs to completion whatever the token does.
                var pfiTask = featureGroupMapping != null
                    ? Task.Run(() =>
                        {
                            // Local copy of the mapping reference, non-null within this branch,
                            // passed to the call below.
                            var capturedMapping = featureGroupMapping;
                            return TryGetFeatureImportanceByOriginalFeature(
                                mlContext, model, trainData, taskType, labelColumnName, featureColumns,
                                capturedMapping, onProgress, pfiCancellationToken);
                        })
                    : Task.Run(() =>
                        TryGetFeatureImportance(
                            mlContext, model, trainData, taskType, labelColumnName, featureColumns));

                // The cancellation callback completes this source. Racing its task against pfiTask
                // lets cancellation end the wait without waiting for PFI to stop.
                var skipTcs = new TaskCompletionSource<bool>();
                // The using block disposes the registration once the race is decided, so a later
                // cancellation no longer touches skipTcs.
                using (pfiCancellationToken.Register(() => skipTcs.TrySetResult(true)))
                {
                    var winner = await Task.WhenAny(pfiTask, skipTcs.Task);
                    // Cancellation won the race. pfiTask is not awaited unless it has already
                    // finished, so it may keep running in the background and its result is
                    // discarded.
                    if (winner == skipTcs.Task)
                    {
                        Log.Information("[EvaluateAsync] PFI計算がスキップされました");
                        // The grouped route checks the token between groups and returns what it
                        // has computed so far. Its result is kept only if that task has already
                        // completed; the ML.NET route gives null here.
                        result.FeatureImportance = featureGroupMapping != null && pfiTask.IsCompleted ? await pfiTask : null;
                    }
                    else
                    {
                        // PFI finished first; awaiting returns its dictionary, or null if the PFI
                        // method caught an error.
                        result.FeatureImportance = await pfiTask;
                    }
                }
            }
            sw.Stop();
            Log.Information("[EvaluateAsync] PFI計算 完了（{ElapsedMs} ms）", sw.ElapsedMilliseconds);
        }

        // This final notice is sent whether or not any stage ran.
        onProgress?.Invoke("評価完了", 1.0);
        return result;
    }

    /// <summary>
    /// 単一データセットの評価
    /// </summary>
    public EvaluationMetrics EvaluateSingle(MLContext mlContext, IDataView predictions, TaskType taskType, string labelColumnName)
    {
        // Only the fields of the chosen task are filled; for any task type without a case below,
        // the returned object carries just TaskType.
        var metrics = new EvaluationMetrics { TaskType = taskType };

        switch (taskType)
        {
            case TaskType.BinaryClassification:
                // Precision and Recall are taken from the positive-class values.
                var binaryMetrics = BinaryClassificationEvaluator.Evaluate(mlContext, predictions, labelColumnName);
                metrics.Accuracy = binaryMetrics.Accuracy;
                metrics.Auc = binaryMetrics.AreaUnderRocCurve;
                metrics.F1Score = binaryMetrics.F1Score;
                metrics.Precision = binaryMetrics.PositivePrecision;
                metrics.Recall = binaryMetrics.PositiveRecall;

                // 混同行列の取得
                var cm = binaryMetrics.ConfusionMatrix;
                if (cm?.Counts != null)
                {
                    var counts = cm.Counts;
                    // The code reads row 0 as actual positives and row 1 as actual negatives, with
                    // columns ordered predicted positive then predicted negative. The counts are
                    // doubles and are truncated to long. A matrix smaller than 2×2 leaves the four
                    // counts at their defaults.
                    if (counts.Count >= 2 && counts[0].Count >= 2 && counts[1].Count >= 2)
                    {
                        metrics.TruePositives = (long)counts[0][0];
                        metrics.FalseNegatives = (long)counts[0][1];
                        metrics.FalsePositives = (long)counts[1][0];
                        metrics.TrueNegatives = (long)counts[1][1];

                        Log.Information("[TrainingEvaluationService] ConfusionMatrix:");
                        Log.Information("[TrainingEvaluationService]   TP={TP}, FN={FN}, FP={FP}, TN={TN}",
                            metrics.TruePositives, metrics.FalseNegatives, metrics.FalsePositives, metrics.TrueNegatives);
                        Log.Information("[TrainingEvaluationService]   実際陽性 (TP+FN) = {A}, 実際陰性 (FP+TN) = {B}",
                            metrics.TruePositives + metrics.FalseNegatives,
                            metrics.FalsePositives + metrics.TrueNegatives);
                    }
                }
                break;

            case TaskType.Regression:
                var regMetrics = mlContext.Regression.Evaluate(predictions, labelColumnName);
                metrics.MeanAbsoluteError = regMetrics.MeanAbsoluteError;
                metrics.MeanSquaredError = regMetrics.MeanSquaredError;
                metrics.RootMeanSquaredError = regMetrics.RootMeanSquaredError;
                metrics.RSquared = regMetrics.RSquared;
                break;

            case TaskType.MulticlassClassification:
                var multiMetrics = mlContext.MulticlassClassification.Evaluate(predictions, labelColumnName);
                // Multiclass fills only Accuracy, using the macro average, which is the mean of
                // per-class accuracies; no other multiclass figure is stored.
                metrics.Accuracy = multiMetrics.MacroAccuracy;
                break;

            case TaskType.Ranking:
                // Ranking の場合、GroupId 列が必要
                // ML.NET の Rank 学習器は GroupId として Key型 を期待するため、
                // GroupId を Key型 に変換する
                Log.Information("[EvaluateSingle] Ranking: GroupId→Key変換開始");
                var rankSw = new Stopwatch();
                rankSw.Start();
                var groupIdKeyColumnName = "GroupIdKey";
                // maxNumberOfKeys は 1,000,000 を明示指定する
                var estimator = mlContext.Transforms.Conversion.MapValueToKey(
                    groupIdKeyColumnName, "GroupId", maximumNumberOfKeys: 1000000,
                    keyOrdinality: Microsoft.ML.Transforms.ValueToKeyMappingEstimator.KeyOrdinality.ByOccurrence);

                // The key mapping is fitted on the same view being evaluated, so key numbers
                // follow the order in which GroupId values first appear in it. Evaluation only
                // needs the rows of one group to share a key.
                var transformer = estimator.Fit(predictions);
                var predictionsWithKey = transformer.Transform(predictions);
                rankSw.Stop();
                Log.Information("[EvaluateSingle] Ranking: GroupId→Key変換完了（{ElapsedMs} ms）", rankSw.ElapsedMilliseconds);

                // ラベルゲイン（0〜17 の18段階分用意）
                var labelGains = string.Join(",", Enumerable.Range(0, 18));
                // Label gains become the string "0,1,...,17", so a relevance label k counts with
                // gain k for k from 0 to 17. DcgTruncationLevel 10 makes the evaluator report DCG
                // and NDCG at positions 1 through 10, which the indices below read.
                var rankingOptions = new RankingEvaluatorOptions
                {
                    DcgTruncationLevel = 10,
                    LabelGains = labelGains
                };
                Log.Information("[EvaluateSingle] Ranking: Evaluate呼び出し開始");
                rankSw.Restart();
                // Score is the column read as the model's ranking output, and the key-typed
                // GroupIdKey marks which rows belong to one query.
                var rankMetrics = mlContext.Ranking.Evaluate(
                    predictionsWithKey,
                    rankingOptions,
                    labelColumnName,
                    groupIdKeyColumnName,
                    "Score");
                rankSw.Stop();
                Log.Information("[EvaluateSingle] Ranking: Evaluate呼び出し完了（{ElapsedMs} ms）", rankSw.ElapsedMilliseconds);

                // The NDCG list is read by position: index 0 is NDCG@1, index 2 is NDCG@3 and
                // index 9 is NDCG@10. Each guard leaves its field unset if the list is shorter.
                if (rankMetrics.NormalizedDiscountedCumulativeGains.Count > 0)
                    metrics.Ndcg1 = rankMetrics.NormalizedDiscountedCumulativeGains[0];
                if (rankMetrics.NormalizedDiscountedCumulativeGains.Count >= 3)
                    metrics.Ndcg3 = rankMetrics.NormalizedDiscountedCumulativeGains[2];
                if (rankMetrics.NormalizedDiscountedCumulativeGains.Count >= 10)
                    metrics.Ndcg10 = rankMetrics.NormalizedDiscountedCumulativeGains[9];
                // Dcg stores the mean over all reported positions rather than a single cutoff; for
                // example, the ten values DCG@1 to DCG@10 are averaged into one number.
                if (rankMetrics.DiscountedCumulativeGains.Count > 0)
                    metrics.Dcg = rankMetrics.DiscountedCumulativeGains.Average();
                break;
        }

        return metrics;
    }

    /// <summary>
    /// 元特徴量名からスロットインデックスの一覧を取得（CategoricalHashグルーピング）
    /// </summary>
    /// <param name="originalFeatureName">元特徴量名（例: "jockey_code"）</param>
    /// <param name="featureColumns">モデルの全特徴量列名の一覧</param>
    /// <param name="featureGroupMapping">元特徴量名→スロット列名リストのマッピング</param>
    /// <returns>スロットインデックスのリスト</returns>
    public static List<int> GetSlotIndicesForFeature(
        string originalFeatureName,
        List<string> featureColumns,
        Dictionary<string, List<string>> featureGroupMapping)
    {
        // A mapped name yields the positions of its listed slot columns in featureColumns. Slot
        // names that are not found are skipped, so the list can be shorter than the mapping or
        // empty. For example, columns [a, h_0, h_1] with mapping h → [h_0, h_1, h_2] give [1, 2].
        if (featureGroupMapping.TryGetValue(originalFeatureName, out var slotNames))
        {
            var indices = new List<int>();
            foreach (var slotName in slotNames)
            {
                // IndexOf returns the first match, so a column name that appears twice maps to its
                // first position.
                var idx = featureColumns.IndexOf(slotName);
                if (idx >= 0)
                    indices.Add(idx);
            }
            return indices;
        }

        // フラット特徴量（マッピングにない場合）は自身の列インデックス
        var index = featureColumns.IndexOf(originalFeatureName);
        // An unmapped name resolves to its own single column, or to an empty list if it is absent.
        return index >= 0 ? new List<int> { index } : new();
    }

    /// <summary>
    /// featureGroupMappingから特徴量名→スロットインデックスのグループを構築
    /// </summary>
    internal static Dictionary<string, List<int>> BuildFeatureGroups(
        List<string> featureColumns,
        Dictionary<string, List<string>> featureGroupMapping)
    {
        // handledSlots holds the slot names already claimed by a mapped group, so the flat pass
        // below skips them.
        var groups = new Dictionary<string, List<int>>();
        var handledSlots = new HashSet<string>();

        // マッピング済み特徴量（CategoricalHashから展開されたスロット）
        foreach (var kvp in featureGroupMapping)
        {
            var indices = GetSlotIndicesForFeature(kvp.Key, featureColumns, featureGroupMapping);
            // A mapped feature with none of its slots in featureColumns gets no group and is left
            // out of PFI entirely.
            if (indices.Count > 0)
            {
                groups[kvp.Key] = indices;
                foreach (var slot in kvp.Value)
                    handledSlots.Add(slot);
            }
        }

        // フラット特徴量（マッピングに含まれないスロット）
        for (int i = 0; i < featureColumns.Count; i++)
        {
            // Every remaining column becomes a one-slot group keyed by its own name. For example,
            // columns [a, h_0, h_1, b] with mapping h → [h_0, h_1] give h → [1, 2], a → [0] and b
            // → [3]: four slots in three groups.
            if (!handledSlots.Contains(featureColumns[i]))
            {
                groups[featureColumns[i]] = new List<int> { i };
            }
        }

        return groups;
    }

    /// <summary>
    /// 元特徴量レベルのカスタムPFIを計算（グループシャッフルによるCategoricalHash対応）
    /// </summary>
    private Dictionary<string, float>? TryGetFeatureImportanceByOriginalFeature(
        MLContext mlContext,
        ITransformer model,
        IDataView data,
        TaskType taskType,
        string labelColumnName,
        List<string> featureColumns,
        Dictionary<string, List<string>> featureGroupMapping,
        Action<string, double>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Group indices are used directly as positions in each row's densified Features array,
            // so featureColumns must list slots in the same order as the Features vector.
            var featureGroups = BuildFeatureGroups(featureColumns, featureGroupMapping);
            Log.Information("[CustomPFI] カスタムPFI計算開始 - TaskType: {TaskType}, 元特徴量数: {GroupCount}, スロット数: {SlotCount}",
                taskType, featureGroups.Count, featureColumns.Count);

            var sw = new Stopwatch();
            sw.Start();

            // DataViewからデータを配列に読み出し
            var (features, boolLabels, floatLabels, groupIds, rowCount) =
                ReadTrainDataToArrays(data, taskType, labelColumnName, featureColumns.Count);

            sw.Stop();
            Log.Information("[CustomPFI] データ読み出し完了 - {RowCount}行 × {FeatureCount}スロット（{ElapsedMs} ms）",
                rowCount, featureColumns.Count, sw.ElapsedMilliseconds);

            // An empty view gives nothing to permute, so the method returns null, the same value
            // it uses for failure and for having no usable scores.
            if (rowCount == 0)
            {
                Log.Warning("[CustomPFI] データが空です");
                return null;
            }

            // ベースラインメトリクスを計算
            sw.Restart();
            // The baseline goes through the same array-to-view path as every permuted score, so
            // any difference comes only from the shuffled slots.
            double baselineMetric = ComputeBaselineMetric(mlContext, model, features, boolLabels, floatLabels, groupIds, rowCount, featureColumns.Count, taskType, labelColumnName);
            sw.Stop();
            Log.Information("[CustomPFI] ベースラインメトリクス: {Baseline:F6}（{ElapsedMs} ms）", baselineMetric, sw.ElapsedMilliseconds);

            var result = new Dictionary<string, float>();
            const int permCount = 3;
            // One generator with a fixed seed serves all groups in turn. Results repeat for the
            // same data and group order, but each group's permutations depend on how many draws
            // the earlier groups used.
            var rng = new Random(42); // 固定シード（再現性確保）

            var featureGroupsList = featureGroups.ToList();
            int completed = 0;
            foreach (var group in featureGroupsList)
            {
                // Cancellation is checked only between groups, so a group that has started runs
                // all three permutations. Partial results are returned, or null if no group
                // finished.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Information("[CustomPFI] PFI計算がキャンセルされました（{Completed}/{Total}完了）",
                        completed, featureGroupsList.Count);
                    return result.Count > 0 ? result : null;
                }

                string featureName = group.Key;
                List<int> slotIndices = group.Value; // このグループのスロットインデックス

                sw.Restart();
                double totalDecrease = 0;

                for (int p = 0; p < permCount; p++)
                {
                    // グループスロットの順列を生成（フィッシャー・イェイツ）
                    var perm = Enumerable.Range(0, rowCount).ToArray();
                    // Fisher–Yates shuffle of row indices: each i, counting down from the end,
                    // swaps with a random j in [0, i], which gives a uniform permutation.
                    for (int i = perm.Length - 1; i > 0; i--)
                    {
                        int j = rng.Next(i + 1);
                        (perm[i], perm[j]) = (perm[j], perm[i]);
                    }

                    // 指定スロットのみシャッフルした配列を作成
                    var shuffledFeatures = new float[rowCount][];
                    // Each row is copied whole, then only this group's slots take their values
                    // from row perm[row]. One permutation moves all slots of the group together,
                    // so each row gets a consistent set of that feature's slot values from a
                    // single other row. Every permutation allocates a full copy of rowCount rows ×
                    // slot count.
                    for (int row = 0; row < rowCount; row++)
                    {
                        shuffledFeatures[row] = new float[featureColumns.Count];
                        Array.Copy(features[row], shuffledFeatures[row], featureColumns.Count);
                        foreach (var slotIdx in slotIndices)
                        {
                            shuffledFeatures[row][slotIdx] = features[perm[row]][slotIdx];
                        }
                    }

                    // シャッフル後のメトリクスをArrayベースで計算
                    double permMetric = ComputeMetricFromArrays(mlContext, model, shuffledFeatures, boolLabels, floatLabels, groupIds, rowCount, featureColumns.Count, taskType, labelColumnName);
                    // The decrease is positive when shuffling lowered the primary metric. For
                    // example, a baseline of 0.80 with permuted scores 0.74, 0.76 and 0.75 gives
                    // decreases 0.06, 0.04 and 0.05, so the importance is 0.05.
                    totalDecrease += (baselineMetric - permMetric);
                }

                double avgDecrease = totalDecrease / permCount;
                // A non-finite average, such as one caused by a NaN metric in any permutation,
                // keeps the feature out of the result, though the debug log below still prints it.
                float importance = (float)avgDecrease;

                // NaN/Infの除外バリデーション
                if (double.IsNaN(avgDecrease) || double.IsInfinity(avgDecrease))
                {
                    Log.Warning("[CustomPFI] {FeatureName}: 重要度が非有限値のため除外しました", featureName);
                }
                else
                {
                    result[featureName] = importance;
                }

                sw.Stop();
                completed++;
                Log.Debug("[CustomPFI] {FeatureName}: 重要度={Importance:F6}, スロット数={SlotCount}（{ElapsedMs} ms）",
                    featureName, importance, slotIndices.Count, sw.ElapsedMilliseconds);

                // 進捗通知
                double progress = 0.7 + (0.3 * completed / featureGroupsList.Count);
                // Progress runs from 0.7 to 1.0 across groups and counts excluded groups too. For
                // example, 4 of 10 groups done gives 0.7 + 0.3 × 4 / 10 = 0.82.
                onProgress?.Invoke($"特徴量重要度計算中 ({completed}/{featureGroupsList.Count}: {featureName})...", progress);
            }

            Log.Information("[CustomPFI] カスタムPFI計算完了 - {Count}件の元特徴量重要度を取得", result.Count);
            // A run in which every group was excluded returns null rather than an empty
            // dictionary.
            return result.Count > 0 ? result : null;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing column or a type mismatch while reading, is logged
            // and becomes a null result, so evaluation itself still succeeds.
            Log.Warning(ex, "[CustomPFI] カスタムPFI計算中にエラーが発生しました");
            return null;
        }
    }

    /// <summary>
    /// 訓練データをDataView→配列に読み出す
    /// </summary>
    private (float[][] features, bool[] boolLabels, float[] floatLabels, uint[] groupIds, int rowCount)
        ReadTrainDataToArrays(IDataView data, TaskType taskType, string labelColumnName, int featureCount)
    {
        var featuresList = new List<float[]>();
        var boolLabelList = new List<bool>();
        var floatLabelList = new List<float>();
        var groupIdList = new List<uint>();

        // The cursor is opened over every column in the schema. The view must contain a Features
        // column of float vectors and the named label column.
        using var cursor = data.GetRowCursor(data.Schema);
        var featuresColumn = data.Schema["Features"];
        var featuresGetter = cursor.GetGetter<VBuffer<float>>(featuresColumn);

        // ラベルカラムのgetterを準備（MoveNext前に取得するためラムダで保持）
        Func<bool>? boolLabelGetter = null;
        Func<float>? floatLabelGetter = null;
        var labelColumn = data.Schema[labelColumnName];

        // Binary labels are read as bool and every other task type as float. The getter type must
        // match the column type or GetGetter throws.
        if (taskType == TaskType.BinaryClassification)
        {
            var getter = cursor.GetGetter<bool>(labelColumn);
            // The ref-style getter is wrapped in a parameterless function that reads the cursor's
            // current row when called inside the loop.
            boolLabelGetter = () => { bool v = false; getter(ref v); return v; };
        }
        else
        {
            var getter = cursor.GetGetter<float>(labelColumn);
            floatLabelGetter = () => { float v = 0f; getter(ref v); return v; };
        }

        // GroupId（Rankingのみ）
        Func<uint>? groupIdGetter = null;
        if (taskType == TaskType.Ranking)
        {
            // A missing GroupId column leaves groupIds empty. Ranking scoring from these arrays
            // then indexes past its end, which throws and ends in the caller's catch.
            var groupIdColumn = data.Schema.GetColumnOrNull("GroupId");
            if (groupIdColumn.HasValue)
            {
                var getter = cursor.GetGetter<uint>(groupIdColumn.Value);
                groupIdGetter = () => { uint v = 0; getter(ref v); return v; };
            }
        }

        while (cursor.MoveNext())
        {
            var vec = default(VBuffer<float>);
            featuresGetter(ref vec);
            // DenseValues expands a sparse vector to full length, so every row array has one entry
            // per slot.
            featuresList.Add(vec.DenseValues().ToArray());

            if (boolLabelGetter != null) boolLabelList.Add(boolLabelGetter());
            if (floatLabelGetter != null) floatLabelList.Add(floatLabelGetter());
            if (groupIdGetter != null) groupIdList.Add(groupIdGetter());
        }

        // Each label array has either rowCount entries or none, depending on the task type.
        return (featuresList.ToArray(), boolLabelList.ToArray(), floatLabelList.ToArray(), groupIdList.ToArray(), featuresList.Count);
    }

    /// <summary>
    /// ベースラインメトリクスを計算
    /// </summary>
    private double ComputeBaselineMetric(
        MLContext mlContext,
        ITransformer model,
        float[][] features,
        bool[] boolLabels,
        float[] floatLabels,
        uint[] groupIds,
        int rowCount,
        int featureCount,
        TaskType taskType,
        string labelColumnName)
    {
        // Identical to the per-permutation scoring, so baseline and permuted metrics can be
        // compared directly.
        return ComputeMetricFromArrays(mlContext, model, features, boolLabels, floatLabels, groupIds, rowCount, featureCount, taskType, labelColumnName);
    }

    /// <summary>
    /// 配列からメトリクスを計算（タスクタイプ別）
    /// </summary>
    private double ComputeMetricFromArrays(
        MLContext mlContext,
        ITransformer model,
        float[][] features,
        bool[] boolLabels,
        float[] floatLabels,
        uint[] groupIds,
        int rowCount,
        int featureCount,
        TaskType taskType,
        string labelColumnName)
    {
        IDataView predictions;
        switch (taskType)
        {
            case TaskType.BinaryClassification:
                var binaryDataPoints = new PfiBinaryDataPoint[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    binaryDataPoints[i] = new PfiBinaryDataPoint
                    {
                        Features = features[i],
                        Label = boolLabels[i]
                    };
                }
                var binarySchema = SchemaDefinition.Create(typeof(PfiBinaryDataPoint));
                // A plain float[] property would load as a variable-length vector; setting the
                // size to featureCount gives the Features column a known fixed width.
                binarySchema["Features"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureCount);
                predictions = mlContext.Data.LoadFromEnumerable(binaryDataPoints, binarySchema);
                break;

            case TaskType.Regression:
                var regDataPoints = new PfiRegressionDataPoint[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    regDataPoints[i] = new PfiRegressionDataPoint
                    {
                        Features = features[i],
                        Label = floatLabels[i]
                    };
                }
                var regSchema = SchemaDefinition.Create(typeof(PfiRegressionDataPoint));
                regSchema["Features"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureCount);
                predictions = mlContext.Data.LoadFromEnumerable(regDataPoints, regSchema);
                break;

            case TaskType.Ranking:
                // GroupId is carried as a raw uint; EvaluateSingle maps it to a key column before
                // ranking evaluation.
                var rankDataPoints = new PfiRankingDataPoint[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    rankDataPoints[i] = new PfiRankingDataPoint
                    {
                        Features = features[i],
                        Label = floatLabels[i],
                        GroupId = groupIds[i]
                    };
                }
                var rankSchema = SchemaDefinition.Create(typeof(PfiRankingDataPoint));
                rankSchema["Features"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureCount);
                predictions = mlContext.Data.LoadFromEnumerable(rankDataPoints, rankSchema);
                break;

            default:
                // Task types without a case here, including multiclass, score 0. Every permuted
                // score then equals the baseline, so each importance comes out as 0.
                return 0;
        }

        // The rebuilt view holds only Label, Features and, for ranking, GroupId, so the model must
        // read its inputs from Features alone.
        var transformed = model.Transform(predictions);
        var metrics = EvaluateSingle(mlContext, transformed, taskType, labelColumnName);
        return metrics.GetPrimaryMetric();
    }

    /// <summary>
    /// Feature Importanceを取得（タスクタイプ別に対応）
    /// </summary>
    private Dictionary<string, float>? TryGetFeatureImportance(
        MLContext mlContext,
        ITransformer model,
        IDataView data,
        TaskType taskType,
        string labelColumnName,
        List<string> featureColumns)
    {
        try
        {
            Log.Information("[PFI] PFI計算開始（スロットレベル） - TaskType: {TaskType}, FeatureCount: {Count}",
                taskType, featureColumns.Count);

            var sw = new Stopwatch();
            sw.Start();

            // The PFI calls below receive this transformed training view as their data, not the
            // raw one.
            var predictions = model.Transform(data);
            sw.Stop();
            Log.Information("[PFI] predictions生成完了（{ElapsedMs} ms）", sw.ElapsedMilliseconds);

            var featureImportance = new List<(string FeatureName, double Importance)>();

            switch (taskType)
            {
                case TaskType.BinaryClassification:
                    Log.Information("[PFI] BinaryClassification: PermutationFeatureImportance呼び出し開始（permutationCount={Count}）", 3);
                    sw.Restart();
                    // The NonCalibrated variant accepts a binary model whose output has no
                    // probability calibrator.
                    var binaryPfi = mlContext.BinaryClassification.PermutationFeatureImportanceNonCalibrated(
                        model, predictions, labelColumnName, permutationCount: 3);
                    sw.Stop();
                    Log.Information("[PFI] BinaryClassification: PermutationFeatureImportance呼び出し完了（{ElapsedMs} ms）", sw.ElapsedMilliseconds);

                    foreach (var kvp in binaryPfi)
                    {
                        // ML.NET reports each metric change as permuted minus baseline, so a drop
                        // in AUC is negative. Negating it turns a harmful shuffle into a positive
                        // importance: an AUC falling by 0.03 gives 0.03.
                        var delta = kvp.Value.AreaUnderRocCurve.Mean;
                        if (!double.IsNaN(delta) && !double.IsInfinity(delta))
                            featureImportance.Add((kvp.Key, -delta));
                    }
                    break;

                case TaskType.Regression:
                    Log.Information("[PFI] Regression: PermutationFeatureImportance呼び出し開始（permutationCount={Count}）", 3);
                    sw.Restart();
                    var regPfi = mlContext.Regression.PermutationFeatureImportance(
                        model, predictions, labelColumnName, permutationCount: 3);
                    sw.Stop();
                    Log.Information("[PFI] Regression: PermutationFeatureImportance呼び出し完了（{ElapsedMs} ms）", sw.ElapsedMilliseconds);

                    foreach (var kvp in regPfi)
                    {
                        // The R² change is used and negated the same way; error metrics such as
                        // MAE are not consulted.
                        var delta = kvp.Value.RSquared.Mean;
                        if (!double.IsNaN(delta) && !double.IsInfinity(delta))
                            featureImportance.Add((kvp.Key, -delta));
                    }
                    break;

                case TaskType.Ranking:
                    // The GroupId type is only logged here. If the column is missing, fitting the
                    // key conversion below throws and ends in the catch.
                    var afterGroupIdCol = predictions.Schema.GetColumnOrNull("GroupId");
                    if (afterGroupIdCol.HasValue)
                        Log.Information("[PFI] Ranking: GroupId列のデータ型 = {Type}", afterGroupIdCol.Value.Type);
                    else
                        Log.Warning("[PFI] Ranking: GroupId列が見つかりません");
                    Log.Information("[PFI] Ranking: PermutationFeatureImportance呼び出し開始（permutationCount={Count}）", 3);
                    sw.Restart();
                    // This call uses a key-converted GroupId column, built the same way as in
                    // EvaluateSingle.
                    var pfiGroupKeyData = mlContext.Transforms.Conversion.MapValueToKey(
                        "GroupIdKey", "GroupId", maximumNumberOfKeys: 1000000,
                        keyOrdinality: Microsoft.ML.Transforms.ValueToKeyMappingEstimator.KeyOrdinality.ByOccurrence)
                        .Fit(predictions).Transform(predictions);
                    // Keys are refitted on this view, separately from the ones built in
                    // EvaluateSingle.
                    var rankPfi = mlContext.Ranking.PermutationFeatureImportance(
                        model, pfiGroupKeyData, labelColumnName, rowGroupColumnName: "GroupIdKey",
                        permutationCount: 3);
                    sw.Stop();
                    Log.Information("[PFI] Ranking: PermutationFeatureImportance呼び出し完了（{ElapsedMs} ms）", sw.ElapsedMilliseconds);

                    foreach (var kvp in rankPfi)
                    {
                        // Only NDCG@1 is used; a feature whose result has no NDCG entries is
                        // skipped.
                        if (kvp.Value.NormalizedDiscountedCumulativeGains.Count > 0)
                        {
                            var delta = kvp.Value.NormalizedDiscountedCumulativeGains[0].Mean;
                            if (!double.IsNaN(delta) && !double.IsInfinity(delta))
                                featureImportance.Add((kvp.Key, -delta));
                        }
                    }
                    break;

                default:
                    Log.Warning("[PFI] PFIは{TaskType}に対応していません", taskType);
                    return null;
            }

            // The list is empty when every change was non-finite or the library returned no
            // features.
            if (featureImportance.Count == 0)
            {
                Log.Warning("[PFI] PFI計算結果が空です");
                return null;
            }

            // Keys come from the library's dictionary, so they are unique and ToDictionary cannot
            // meet a duplicate.
            var result = featureImportance.ToDictionary(x => x.FeatureName, x => (float)x.Importance);
            Log.Information("[PFI] PFI計算完了 - {Count}件の特徴量重要度を取得", result.Count);

            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[PFI] PFI計算中にエラーが発生しました");
            return null;
        }
    }

    #region PFI用データ型

    /// <summary>
    /// PFI専用の2値分類データ型
    /// </summary>
    private class PfiBinaryDataPoint
    {
        /// <summary>
        /// Property names match the Label and Features columns that the model and evaluators read;
        /// ComputeMetricFromArrays sets the Features width on each call through its schema.
        /// </summary>
        public bool Label { get; set; }
        public float[] Features { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// PFI専用の回帰データ型
    /// </summary>
    private class PfiRegressionDataPoint
    {
        public float Label { get; set; }
        public float[] Features { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// PFI専用のランキングデータ型
    /// </summary>
    private class PfiRankingDataPoint
    {
        public float Label { get; set; }
        /// <summary>
        /// GroupId is a plain uint here; EvaluateSingle converts it to a key column before ranking
        /// evaluation.
        /// </summary>
        public uint GroupId { get; set; }
        public float[] Features { get; set; } = Array.Empty<float>();
    }

    #endregion
}
