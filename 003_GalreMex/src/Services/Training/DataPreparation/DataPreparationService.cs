/*
 * Loads a dataset file, computes target values, splits rows into train, validation and test sets,
 * fits a feature transformation context on the training rows only, and turns the result into
 * ML.NET data views or a lightweight preview. PrepareDataAsync and PrepareDataForPreviewAsync both
 * start with PrepareTransformationAsync, which does the shared reading, target computation,
 * splitting and fitting, then diverge. Training writes each split to a temporary CSV through the
 * data view builder and concatenates the feature columns. Preview streams the transformed rows
 * through CollectPreviewData. Full garbage collections run between phases, and TransformRows is
 * lazy, so rows are transformed only when a consumer enumerates them.
 */
using Nordatra.Diagnostics;
using ITransformer = Microsoft.ML.ITransformer;
using Microsoft.ML;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.DatasetGeneration.Transformation;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Splitting;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// 学習データ準備サービス
/// .oaidataからMLContext/IDataViewを構築し、変換パイプラインを適用する
/// </summary>
/// <remarks>
/// <para>
/// ■ 役割:
/// - .oaidataファイルの読み込みと検証
/// - 既存の変換システム（TransformationContext）を使用した前処理
/// - ML.NETのIDataView形式への変換
/// - 訓練/検証/テスト用データローダーの準備
/// </para>
/// <para>
/// ■ 変換システム:
/// - DatasetGenerationの TransformationContext を再利用
/// - OaiDataMetadata.Transformations に保存された変換設定を適用
/// </para>
/// </remarks>
public class DataPreparationService : IDataPreparationService
{
    /// <summary>
    /// Instance fields shared by every call on this service; the target computer is used both for
    /// whole-dataset target computation and for the per-row positive ratio calculation.
    /// </summary>
    private readonly TargetValueComputer _targetValueComputer = new();
    private readonly DataViewBuilder _dataViewBuilder = new();

    /// <summary>
    /// .oaidataから学習データを準備する
    /// </summary>
    /// <param name="oaiDataPath">入力.oaidataファイルパス</param>
    /// <param name="splitOptions">データ分割オプション</param>
    /// <param name="trainerDefinition">使用する学習器定義</param>
    /// <param name="targetType">目的変数の種類</param>
    /// <param name="transformations">UI指定の変換設定（列名→設定）。nullの場合は.oaidataのメタデータを使用</param>
    /// <param name="progress">進捗報告</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>準備されたデータ、またはエラー</returns>
    public async Task<Result<PreparedTrainingData>> PrepareDataAsync(
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        ITrainerDefinition trainerDefinition,
        TargetType targetType,
        Dictionary<string, TransformationConfig>? transformations = null,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before the try block, so invalid input throws to the caller
        // instead of becoming a Failure result.
        ArgumentException.ThrowIfNullOrWhiteSpace(oaiDataPath);
        ArgumentNullException.ThrowIfNull(splitOptions);
        ArgumentNullException.ThrowIfNull(trainerDefinition);

        // Collects every CSV path written during this call; on success the list is handed to the
        // caller via TempFiles, and on any exception it is deleted here.
        var tempFiles = new List<string>();

        try
        {
            // === Phase 1-3: データ読み込み・分割・変換（PrepareTransformationAsync に委譲） ===
            var prepResult = await PrepareTransformationAsync(
                oaiDataPath, splitOptions, targetType, transformations, progress, cancellationToken);

            // A failure from the shared phases returns before any temporary file exists, so no
            // cleanup is needed on this path.
            if (!prepResult.IsSuccess)
            {
                return Result<PreparedTrainingData>.Failure(prepResult.ErrorMessage!);
            }

            var prep = prepResult.Value;

            // === Rankingタスク: ラベル分布ログ（訓練データとの整合性確認用） ===
            if (targetType == TargetType.RankingScore)
            {
                // Ranking labels are reduced to their distinct sorted values per split, e.g. train
                // targets 0,3,1,3 give [0,1,3], so the log shows 3 kinds with a range of 0 to 3.
                var trainLabelDist = prep.TrainRows
                    .Select(r => DataTypeConverter.ConvertToDouble(r.Target))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
                var validLabelDist = prep.ValidationRows
                    .Select(r => DataTypeConverter.ConvertToDouble(r.Target))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
                var testLabelDist = prep.TestRows
                    .Select(r => DataTypeConverter.ConvertToDouble(r.Target))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();

                // On an empty list FirstOrDefault and LastOrDefault log 0 for min and max, not a
                // missing value.
                Serilog.Log.Information(
                    "[DataPreparationService] Rankingラベル分布 - Train: {TrainCount}種類 [{TrainMin}-{TrainMax}], Val: {ValCount}種類, Test: {TestCount}種類",
                    trainLabelDist.Count, trainLabelDist.FirstOrDefault(), trainLabelDist.LastOrDefault(),
                    validLabelDist.Count, testLabelDist.Count);

                // Val/Testに訓練データにないラベルがあれば警告（モデル評価に悪影響）
                var trainLabelSet = new HashSet<double>(trainLabelDist);
                // A label counts as unseen if it appears in validation or test but not among the
                // train values, e.g. train [0,1,3] and validation [0,2] gives unseen [2].
                var unseenInVal = validLabelDist.Where(l => !trainLabelSet.Contains(l)).ToList();
                var unseenInTest = testLabelDist.Where(l => !trainLabelSet.Contains(l)).ToList();
                if (unseenInVal.Count > 0)
                    Serilog.Log.Warning(
                        "[DataPreparationService] 訓練データに存在しないラベルが検証データにあります: {Labels}",
                        string.Join(", ", unseenInVal));
                if (unseenInTest.Count > 0)
                    Serilog.Log.Warning(
                        "[DataPreparationService] 訓練データに存在しないラベルがテストデータにあります: {Labels}",
                        string.Join(", ", unseenInTest));
            }

            // The row sort below depends on the trainer's task type, while the label log above
            // depends on the target type; the two checks are independent.
            var taskType = trainerDefinition.SupportedTask;
            var trainRowCount = prep.TrainRows.Count;
            var validationRowCount = prep.ValidationRows.Count;
            var testRowCount = prep.TestRows.Count;
            var trainRows = prep.TrainRows;
            var validationRows = prep.ValidationRows;
            var testRows = prep.TestRows;

            // === Rankingタスク: RaceIdでソート（ML.NETが連続レースを要求） ===
            if (taskType == TaskType.Ranking)
            {
                // OrderBy is a stable sort, so rows inside one race keep their original relative
                // order while all rows of a race become contiguous.
                trainRows = trainRows.OrderBy(r => r.RaceId).ToList();
                if (validationRows.Count > 0)
                    validationRows = validationRows.OrderBy(r => r.RaceId).ToList();
                if (testRows.Count > 0)
                    testRows = testRows.OrderBy(r => r.RaceId).ToList();
                Serilog.Log.Information("[DataPreparationService] Rankingタスク: データをRaceIdでソート");
            }

            // === Phase 3: データ変換 ===
            // TransformationContextのFitはPrepareTransformationAsync内で既に完了済み
            var transformedTrainRows = TransformRows(trainRows, prep.TransformationContext, cancellationToken);
            // Empty validation or test splits give null rather than an empty sequence, and null
            // later means no data view is built for that split.
            var transformedValidationRows = validationRows.Count > 0
                ? TransformRows(validationRows, prep.TransformationContext, cancellationToken)
                : null;
            var transformedTestRows = testRows.Count > 0
                ? TransformRows(testRows, prep.TransformationContext, cancellationToken)
                : null;
            // The three TransformRows calls above only create lazy sequences; no row is
            // transformed until the data view builder enumerates them, so this check runs before
            // any transformation work.
            cancellationToken.ThrowIfCancellationRequested();

            // === Phase 4: ML.NET形式に変換 ===
            ReportProgress(progress, TrainingPhase.Preprocessing, 0.6, "ML.NET形式に変換中...");

            // A fixed seed makes ML.NET's randomized operations repeat identically across runs on
            // the same data.
            var mlContext = new MLContext(seed: 42);

            // IDataView変換は、生データのメモリリークを防ぐため
            // CSV一度経由の方式を採用
            var dataView = _dataViewBuilder.CreateDataView(mlContext, transformedTrainRows, taskType, out var trainCsvPath);
            // The path is recorded right after creation so a later cancellation or error still
            // deletes it.
            tempFiles.Add(trainCsvPath);
            // Clears the local reference once the train split has been written.
            trainRows = null!;
            cancellationToken.ThrowIfCancellationRequested();

            // 検証データ（提供された場合）
            IDataView? validationView = null;
            if (transformedValidationRows != null)
            {
                // Validation rows use the same MLContext and task type as training so the
                // resulting schema matches the train view.
                validationView = _dataViewBuilder.CreateDataView(mlContext, transformedValidationRows, taskType, out var validCsvPath);
                tempFiles.Add(validCsvPath);
                cancellationToken.ThrowIfCancellationRequested();
            }
            validationRows = null!;

            // テストデータ（提供された場合）
            IDataView? testView = null;
            if (transformedTestRows != null)
            {
                testView = _dataViewBuilder.CreateDataView(mlContext, transformedTestRows, taskType, out var testCsvPath);
                tempFiles.Add(testCsvPath);
                cancellationToken.ThrowIfCancellationRequested();
            }
            testRows = null!;

            // Collection runs after all CSVs are written, when the lazily transformed rows are no
            // longer referenced by this method's locals.
            ForceGarbageCollection("Phase 4完了 (CSV書き出し後)");
            cancellationToken.ThrowIfCancellationRequested();

            // === Phase 5: IDataViewに対して特徴量を結合する前処理パイプラインを適用 ===
            var preprocessor = CreatePreprocessingPipeline(mlContext, prep.FeatureColumns);
            // The Concatenate estimator is fitted on the train view only and then reused for
            // validation, so both views get the same Features column layout.
            var fittedPreprocessor = preprocessor.Fit(dataView);
            cancellationToken.ThrowIfCancellationRequested();

            var preprocessedTrainData = fittedPreprocessor.Transform(dataView);
            IDataView? preprocessedValidationData = null;
            if (validationView != null)
            {
                // The test view is not passed through the fitted preprocessor here; it is returned
                // as TestData in its raw loaded form.
                preprocessedValidationData = fittedPreprocessor.Transform(validationView);
            }

            // === 完了 ===
            return Result<PreparedTrainingData>.Success(new PreparedTrainingData
            {
                MlContext = mlContext,
                PreprocessedTrainData = preprocessedTrainData,
                PreprocessedValidationData = preprocessedValidationData,
                TestData = testView,
                TrainDataSchema = dataView.Schema,
                Preprocessor = preprocessor,
                FittedPreprocessor = fittedPreprocessor,
                FeatureColumns = prep.FeatureColumns,
                LabelColumnName = "Label",
                Metadata = prep.Metadata,
                TransformationContext = prep.TransformationContext,
                TrainRowCount = trainRowCount,
                ValidationRowCount = validationRowCount,
                TestRowCount = testRowCount,
                TotalRowCount = prep.TotalRowCount,
                TrainingDataEndDate = prep.TrainingDataEndDate,
                PositiveClassRatio = prep.TargetComputeResult.PositiveClassRatio,
                TempFiles = tempFiles
            });
        }
        catch (OperationCanceledException)
        {
            // Temporary files are removed and the cancellation exception is rethrown, so callers
            // see cancellation rather than a Failure result.
            CleanupTempFiles(tempFiles);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception deletes the temporary files, logs the masked path, and becomes a
            // Failure with user guidance text.
            CleanupTempFiles(tempFiles);
            Serilog.Log.Error(ex, "[DataPreparationService] データ準備中にエラーが発生しました: {FilePath}",
                SentryPiiMasker.MaskFilePath(oaiDataPath));
            return Result<PreparedTrainingData>.Failure(
                UserErrorGuidance.Training(ex, "学習用データを準備できませんでした。データと変換設定を確認してください。"));
        }
    }

    /// <summary>
    /// プレビュー用にデータを準備（変換のみ適用、MLパイプラインは構築しない）
    /// </summary>
    public async Task<Result<TransformedDataResult>> PrepareDataForPreviewAsync(
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        TargetType targetType,
        Dictionary<string, TransformationConfig>? transformations = null,
        IProgress<TrainingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oaiDataPath);
        ArgumentNullException.ThrowIfNull(splitOptions);

        try
        {
            // === Phase 1-3: データ読み込み・分割・変換（PrepareTransformationAsync に委譲） ===
            var prepResult = await PrepareTransformationAsync(
                oaiDataPath, splitOptions, targetType, transformations, progress, cancellationToken);

            // Validation of the file, split options and feature columns all happens in the shared
            // phases, so a failure there is passed through unchanged.
            if (!prepResult.IsSuccess)
            {
                return Result<TransformedDataResult>.Failure(prepResult.ErrorMessage!);
            }

            var prep = prepResult.Value;

            ReportProgress(progress, TrainingPhase.Preprocessing, 0.7, "カテゴリカウントを計算中...");

            // === Phase 3b: カテゴリカウント取得 ===
            var categoricalColumns = CategoryCountCalculator.GetCategoricalColumns(prep.Metadata);
            var trainCategoryCounts = CategoryCountCalculator.ComputeCategoryCountsSorted(prep.TrainRows, categoricalColumns);
            var validationCategoryCounts = CategoryCountCalculator.ComputeCategoryCountsRaw(prep.ValidationRows, categoricalColumns);
            var testCategoryCounts = CategoryCountCalculator.ComputeCategoryCountsRaw(prep.TestRows, categoricalColumns);

            // === Phase 4: 変換適用（ストリーミングプレビュー収集：1000サンプルのみメモリ保持） ===
            ReportProgress(progress, TrainingPhase.Preprocessing, 0.8, "変換を適用中...");

            // The lazy TransformRows sequence is consumed by CollectPreviewData, so transformation
            // and sampling happen in one pass without materializing every transformed row.
            var (trainSampleRows, trainColumnValues, trainRowCount) = CollectPreviewData(
                TransformRows(prep.TrainRows, prep.TransformationContext, cancellationToken));
            // The prep object's list is cleared so the untransformed train rows are no longer
            // referenced from it after sampling.
            prep.TrainRows = null!; // GC対象にする

            List<DatasetRow> validationSampleRows;
            Dictionary<string, List<double>> validationColumnValues;
            int validationRowCount;
            // Empty splits skip transformation entirely and get empty samples, empty column value
            // maps and a count of zero.
            if (prep.ValidationRows.Count > 0)
            {
                (validationSampleRows, validationColumnValues, validationRowCount) = CollectPreviewData(
                    TransformRows(prep.ValidationRows, prep.TransformationContext, cancellationToken));
            }
            else
            {
                validationSampleRows = [];
                validationColumnValues = new();
                validationRowCount = 0;
            }
            prep.ValidationRows = null!;

            List<DatasetRow> testSampleRows;
            Dictionary<string, List<double>> testColumnValues;
            int testRowCount;
            if (prep.TestRows.Count > 0)
            {
                (testSampleRows, testColumnValues, testRowCount) = CollectPreviewData(
                    TransformRows(prep.TestRows, prep.TransformationContext, cancellationToken));
            }
            else
            {
                testSampleRows = [];
                testColumnValues = new();
                testRowCount = 0;
            }
            prep.TestRows = null!;

            // One full collection runs after all three splits are sampled and their source lists
            // released.
            ForceGarbageCollection("プレビュー変換完了");

            ReportProgress(progress, TrainingPhase.Preprocessing, 1.0, "プレビュー準備完了");

            var result = new TransformedDataResult
            {
                TrainSampleRows = trainSampleRows,
                ValidationSampleRows = validationSampleRows,
                TestSampleRows = testSampleRows,
                TrainColumnValues = trainColumnValues,
                ValidationColumnValues = validationColumnValues,
                TestColumnValues = testColumnValues,
                TrainRowCount = trainRowCount,
                ValidationRowCount = validationRowCount,
                TestRowCount = testRowCount,
                TrainCategoryCounts = trainCategoryCounts,
                ValidationCategoryCounts = validationCategoryCounts,
                TestCategoryCounts = testCategoryCounts,
                ColumnStats = prep.TransformationContext.GetAllStats(),
                FeatureColumnOrder = prep.FeatureColumns,
                Metadata = prep.Metadata
            };

            Serilog.Log.Information(
                "[DataPreparationService] プレビュー: 完了 - FeatureColumns: {Count}, Train: {Train}, Val: {Val}, Test: {Test}",
                prep.FeatureColumns.Count, trainRowCount, validationRowCount, testRowCount);

            return Result<TransformedDataResult>.Success(result);
        }
        catch (OperationCanceledException)
        {
            // Preview creates no temporary files, so cancellation is simply rethrown.
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[DataPreparationService] プレビュー準備中にエラーが発生しました: {FilePath}",
                SentryPiiMasker.MaskFilePath(oaiDataPath));
            // Other exceptions are logged with the masked path and converted into a Failure with
            // preview-specific guidance.
            return Result<TransformedDataResult>.Failure(
                UserErrorGuidance.Training(ex, "プレビュー用データを準備できませんでした。データと変換設定を確認してください。"));
        }
    }

    /// <summary>
    /// 正例比率を計算
    /// </summary>
    public async Task<Result<double?>> CalculatePositiveClassRatioAsync(
        string oaiDataPath,
        TargetType targetType,
        CancellationToken cancellationToken = default)
    {
        // 多値分類の場合は正例比率は意味がないのでスキップ
        if (!TargetValueComputer.IsBinaryClassificationTarget(targetType))
        {
            // Target types that are not binary classification return success with null
            // immediately, before the file is even checked.
            return Result<double?>.Success(null);
        }

        try
        {
            if (!File.Exists(oaiDataPath))
            {
                return Result<double?>.Failure($"ファイルが見つかりません: {oaiDataPath}");
            }

            // The reader is disposed asynchronously when the method exits, whether it returns
            // normally or throws.
            var reader = new OaiDataReader();
            await using var _ = reader;

            var allRows = await reader.ReadAllRowsAsync(oaiDataPath, cancellationToken);
            if (allRows.Count == 0)
            {
                return Result<double?>.Failure("データがありません。");
            }

            foreach (var row in allRows)
            {
                // Targets are computed one row at a time here, unlike the bulk computation used in
                // the shared training phases.
                row.Target = _targetValueComputer.ComputeTargetValue(row, targetType);
            }
            // Rows whose target cannot be computed are dropped so they count neither as positive
            // nor in the total.
            allRows.RemoveAll(r => r.Target == null);
            if (allRows.Count == 0)
            {
                return Result<double?>.Failure("目的変数が計算できるデータがありません。");
            }

            // Any target above zero counts as positive; e.g. 230 positive rows out of 1000
            // remaining rows gives a ratio of 0.23.
            var positive = allRows.Count(r => DataTypeConverter.ConvertToDouble(r.Target) > 0);
            var ratio = (double)positive / allRows.Count;
            Serilog.Log.Debug("[DataPreparationService] 正例比率計算完了 - 正例: {Positive}/{Total}, 比率: {Rate:P1}",
                positive, allRows.Count, ratio);

            return Result<double?>.Success(ratio);
        }
        catch (OperationCanceledException)
        {
            // Unlike the other public methods, cancellation here is turned into a Failure result
            // instead of being rethrown.
            return Result<double?>.Failure("キャンセルされました。");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[DataPreparationService] 正例比率計算中にエラーが発生しました: {FilePath}",
                SentryPiiMasker.MaskFilePath(oaiDataPath));
            // The exception message is passed straight into the failure text, without the user
            // guidance wrapper used by the other methods.
            return Result<double?>.Failure($"エラー: {ex.Message}");
        }
    }

    /// <summary>
    /// GCを強制実行してメモリを解放する
    /// LOH（Large Object Heap）を含めた完全な回収を行う
    /// </summary>
    /// <param name="phase">GC実行のフェーズ名（ログ用）</param>
    private static void ForceGarbageCollection(string phase)
    {
        // This setting affects only the next blocking full collection, after which the runtime
        // resets it to its default.
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        // A blocking, compacting generation 2 collection reclaims unreachable objects, and the
        // setting above also compacts the large object heap.
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        // Waiting for finalizers and collecting again reclaims objects that only became
        // collectable after their finalizers ran.
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);

        // GetTotalMemory(false) returns bytes without forcing another collection; dividing by
        // 1048576 gives megabytes, e.g. 52428800 bytes logs 50.0MB.
        Serilog.Log.Debug("[DataPreparationService] {Phase} GC完了: GC Heap={GcHeapMB:F1}MB",
            phase, GC.GetTotalMemory(false) / 1048576.0);
    }

    /// <summary>
    /// PrepareData/PrepareDataForPreview共通の前処理（Phase 1-3）
    /// ファイル読み込み → 目的変数計算 → データ分割 → TransformationContext構築〜Fit
    /// </summary>
    private async Task<Result<TransformationPrepResult>> PrepareTransformationAsync(
        string oaiDataPath,
        DatasetSplitOptions splitOptions,
        TargetType targetType,
        Dictionary<string, TransformationConfig>? transformations,
        IProgress<TrainingProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Missing files and invalid split options are reported as Failure results before any
        // reading or progress reporting happens.
        if (!File.Exists(oaiDataPath))
        {
            return Result<TransformationPrepResult>.Failure($"ファイルが見つかりません: {oaiDataPath}");
        }

        // Validate returns an error message, or null when the options are usable.
        var splitValidation = splitOptions.Validate();
        if (splitValidation != null)
        {
            return Result<TransformationPrepResult>.Failure(splitValidation);
        }

        // === Phase 1: データ読み込み ===
        ReportProgress(progress, TrainingPhase.LoadingData, 0.0, ".oaidataファイルを読み込み中...");

        var reader = new OaiDataReader();
        await using var _ = reader;

        // Metadata supplies the analysis column list, column infos and saved transformation
        // settings used in the transformer setup.
        var metadata = await reader.ReadMetadataAsync(oaiDataPath);
        Serilog.Log.Information("[DataPreparationService] メタデータ読み込み完了 - RecordCount: {Count}", metadata.RecordCount);

        var allRows = await reader.ReadAllRowsAsync(oaiDataPath, cancellationToken);
        Serilog.Log.Information("[DataPreparationService] データ読み込み完了 - 実際の行数: {Count}", allRows.Count);

        if (allRows.Count == 0)
        {
            return Result<TransformationPrepResult>.Failure("データがありません。");
        }

        // === Phase 1.5: 目的変数の計算 ===
        Serilog.Log.Information("[DataPreparationService] 目的変数を計算中 - TargetType: {TargetType}", targetType);
        // The list is checked for emptiness again afterwards because rows with no computable
        // target end up excluded from it, and the result also carries the excluded count and
        // positive class ratio.
        var targetComputeResult = _targetValueComputer.ComputeTargetValues(allRows, targetType);

        if (allRows.Count == 0)
        {
            Serilog.Log.Error(
                "[DataPreparationService] 全行が除外されました - TargetType: {TargetType}, 除外数: {Excluded}, FilePath: {FilePath}",
                targetType, targetComputeResult.ExcludedCount, SentryPiiMasker.MaskFilePath(oaiDataPath));
            return Result<TransformationPrepResult>.Failure(
                $"目的変数が計算できるデータがありません（{targetComputeResult.ExcludedCount}件除外）。" +
                "走破タイム回帰の場合、競走中止等で走破タイムがないデータは除外されます。" +
                "データセット生成からやり直してください。");
        }

        // Target-related columns are removed before splitting, fitting and feature column
        // derivation, so nothing removed here can become a feature.
        _targetValueComputer.RemoveTargetRelatedColumns(allRows, targetType);

        // === Phase 2: データ分割 ===
        ReportProgress(progress, TrainingPhase.Preprocessing, 0.0, "データを分割中...");

        // Splitting returns new lists, so the combined list can be dropped afterwards; its count
        // and training end date are captured first.
        var (trainRows, validationRows, testRows) = SplitData(allRows, splitOptions, cancellationToken);
        var totalRowCount = allRows.Count;
        // The end date is computed over all rows that remain after target exclusion, before the
        // split.
        var trainingDataEndDate = TrainingDataBoundary.ComputeEndDate(allRows);
        allRows = null!; // GC対象にする

        // 大量データ処理によるLOH（Large Object Heap）肥大化対策
        ForceGarbageCollection("Phase 1→2 (データ分割後)");

        Serilog.Log.Information(
            "[DataPreparationService] 分割完了 - Train: {Train}, Validation: {Val}, Test: {Test}",
            trainRows.Count, validationRows.Count, testRows.Count);

        // Only an empty train split is an error; empty validation or test splits are allowed and
        // handled downstream.
        if (trainRows.Count == 0)
        {
            return Result<TransformationPrepResult>.Failure("訓練データがありません。分割比率を確認してください。");
        }

        // === Phase 3: TransformationContextでデータ変換（FitAllWithTarget まで） ===
        ReportProgress(progress, TrainingPhase.Preprocessing, 0.3, "データ変換中...");

        var transformationContext = new TransformationContext();
        // A transformer is registered for every analysis column before fitting.
        SetupTransformers(transformationContext, metadata, transformations);

        // 訓練データからカラムデータを抽出してFit
        var columnData = ExtractColumnData(trainRows, cancellationToken);
        // Target values are listed in train row order, the same order in which column values are
        // extracted, so each target lines up with its feature values.
        var targetValues = trainRows.Select(r => DataTypeConverter.ConvertToDouble(r.Target)).ToList();
        transformationContext.FitAllWithTarget(columnData, targetValues);
        columnData = null!; // GC対象にする
        targetValues = null!;
        ForceGarbageCollection("Phase 3→4 (TransformationContext Fit後)");

        // Feature columns are taken from the keys the context produces for the first train row,
        // since the transformed output decides the column names; indexing row 0 is safe because an
        // empty train split already returned.
        var featureColumns = transformationContext.TransformRow(trainRows[0].Features).Keys.ToList();
        // Zero feature columns means every analysis column was removed or produced no output, so
        // training cannot proceed and the user is told which columns are excluded automatically.
        if (featureColumns.Count == 0)
        {
            Serilog.Log.Error(
                "[DataPreparationService] 特徴量カラムが0件です - TargetType: {TargetType}, 分析データの列数: {AnalysisColumnCount}, FilePath: {FilePath}",
                targetType, metadata.Columns.AnalysisData.Count, SentryPiiMasker.MaskFilePath(oaiDataPath));
            return Result<TransformationPrepResult>.Failure(
                "特徴量カラムがありません。\n" +
                "「確定着順」は学習時に自動で除外されます（目的変数が「走破タイム（回帰）」のときは「走破タイム」も除外されます）。\n" +
                "データセット作成時に値が1件も無かった列も除外されます。\n" +
                "それ以外の分析データ（馬番、騎手、調教師等）を選んで、データセットを作り直してください。");
        }

        return Result<TransformationPrepResult>.Success(new TransformationPrepResult
        {
            Metadata = metadata,
            TrainRows = trainRows,
            ValidationRows = validationRows,
            TestRows = testRows,
            TransformationContext = transformationContext,
            FeatureColumns = featureColumns,
            TargetComputeResult = targetComputeResult,
            TotalRowCount = totalRowCount,
            TrainingDataEndDate = trainingDataEndDate,
        });
    }

    /// <summary>PrepareTransformationAsyncの出力（変換済みデータ＋メタデータ）</summary>
    internal class TransformationPrepResult
    {
        /// <summary>
        /// Setters are public so callers can clear the row lists after use, as the preview path
        /// does.
        /// </summary>
        public OaiDataMetadata Metadata { get; set; } = null!;
        public List<DatasetRow> TrainRows { get; set; } = new();
        public List<DatasetRow> ValidationRows { get; set; } = new();
        public List<DatasetRow> TestRows { get; set; } = new();
        public TransformationContext TransformationContext { get; set; } = null!;
        public List<string> FeatureColumns { get; set; } = new();
        public TargetComputeResult TargetComputeResult { get; set; }
        public int TotalRowCount { get; set; }
        /// <summary>
        /// Nullable because the boundary computation may produce no date.
        /// </summary>
        public int? TrainingDataEndDate { get; set; }
    }

    /// <summary>
    /// 変換済み行からプレビュー用データをストリーミング収集する
    /// 全行のFeaturesを保持せず、サンプル行と列統計のみを収集する
    /// </summary>
    internal static (List<DatasetRow> sampleRows, Dictionary<string, List<double>> columnValues, int totalCount)
        CollectPreviewData(IEnumerable<DatasetRow> transformedRows, int maxSampleRows = 1000)
    {
        // Only the first maxSampleRows rows are kept whole; e.g. with 2500 input rows and the
        // default of 1000, 1000 rows are sampled and totalCount is 2500.
        var sampleRows = new List<DatasetRow>();
        var columnValues = new Dictionary<string, List<double>>();
        int totalCount = 0;

        // Each row is visited once, which also drives the lazy transformation when the input comes
        // from TransformRows.
        foreach (var row in transformedRows)
        {
            // サンプル行の収集（先頭N行のみ）
            if (totalCount < maxSampleRows)
                sampleRows.Add(row);

            // 列統計の逐次収集（分布プロット用のNaN除外済み数値）
            foreach (var kvp in row.Features)
            {
                // Only boxed doubles are gathered; ints, strings, nulls and other types are
                // skipped, and NaN values are left out so the distribution plots see real numbers
                // only.
                if (kvp.Value is double doubleValue)
                {
                    if (!double.IsNaN(doubleValue))
                    {
                        // A column's list is created the first time one of its values qualifies,
                        // so columns with no usable double never appear in the map.
                        if (!columnValues.TryGetValue(kvp.Key, out var values))
                        {
                            values = [];
                            columnValues[kvp.Key] = values;
                        }
                        values.Add(doubleValue);
                    }
                }
            }

            totalCount++;
        }

        return (sampleRows, columnValues, totalCount);
    }

    /// <summary>
    /// データを時系列分割
    /// </summary>
    internal (List<DatasetRow> train, List<DatasetRow> validation, List<DatasetRow> test) SplitData(
        List<DatasetRow> allRows, DatasetSplitOptions splitOptions, CancellationToken cancellationToken = default)
    {
        var train = new List<DatasetRow>();
        var validation = new List<DatasetRow>();
        var test = new List<DatasetRow>();

        // The time-series mode orders by race date and slices by ratio; the other mode assigns
        // each row by its RaceId.
        if (splitOptions.UseTimeSeriesSplit)
        {
            var sortedRows = allRows.OrderBy(r => r.RaceDate).ToList();
            cancellationToken.ThrowIfCancellationRequested();
            var total = sortedRows.Count;
            // Counts are truncated toward zero and the remainder goes to test; e.g. 999 rows with
            // ratios 0.7 and 0.15 give 699 train, 149 validation and 151 test.
            var trainCount = (int)(total * splitOptions.TrainRatio);
            var validationCount = (int)(total * splitOptions.ValidationRatio);
            train.AddRange(sortedRows.Take(trainCount));
            validation.AddRange(sortedRows.Skip(trainCount).Take(validationCount));
            test.AddRange(sortedRows.Skip(trainCount + validationCount));
        }
        else
        {
            // Cancellation is checked at rows 0, 1000, 2000 and so on, limiting the cost of the
            // check on large inputs.
            int rowIndex = 0;
            foreach (var row in allRows)
            {
                // 大量データ時のキャンセルチェック（1000件ごと）
                if (rowIndex % 1000 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // The split is chosen from each row's RaceId and the options alone; a value
                // matching none of the three cases leaves the row out of every split.
                var split = SplitDeterminer.DetermineSplit(row.RaceId, splitOptions);
                switch (split)
                {
                    case DatasetSplit.Train: train.Add(row); break;
                    case DatasetSplit.Validation: validation.Add(row); break;
                    case DatasetSplit.Test: test.Add(row); break;
                }
                rowIndex++;
            }
        }

        return (train, validation, test);
    }

    /// <summary>
    /// 前処理パイプラインを作成（IDataView用）
    /// </summary>
    private IEstimator<ITransformer> CreatePreprocessingPipeline(
        MLContext mlContext,
        List<string> featureColumns)
    {
        // All feature columns are concatenated into one vector column named Features, in the order
        // returned by the shared phases.
        return mlContext.Transforms.Concatenate("Features", featureColumns.ToArray());
    }

    /// <summary>
    /// 進捗を報告
    /// </summary>
    private void ReportProgress(
        IProgress<TrainingProgress>? progress,
        TrainingPhase phase,
        double phaseProgress,
        string message)
    {
        // A null progress target makes every report a no-op.
        if (progress == null) return;

        // 全体進捗: Phase 1-4 (0-20%)
        // Phase 1 LoadingData: 0% → 10%
        // Phase 2-4 Preprocessing: 10% → 20%
        var overall = phase switch
        {
            TrainingPhase.LoadingData => 0 + phaseProgress * 0.1,         // 0-10%
            TrainingPhase.Preprocessing => 0.1 + phaseProgress * 0.1,    // 10-20%
            _ => 0.0
        };

        progress.Report(new TrainingProgress
        {
            Phase = phase,
            PhaseProgress = phaseProgress,
            OverallProgress = overall,
            Message = message
        });
    }

    /// <summary>
    /// Deletes each tracked temporary file, treating failures one at a time.
    /// </summary>
    private void CleanupTempFiles(List<string> tempFiles)
    {
        foreach (var tempFile in tempFiles)
        {
            // A failed deletion is logged as a warning and the loop continues, so one locked file
            // does not stop the rest from being removed.
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[DataPreparationService] 一時ファイルの削除に失敗: {FilePath}", tempFile);
            }
        }
    }

    /// <summary>
    /// OaiDataMetadataからTransformationContextにTransformerを設定
    /// </summary>
    /// <param name="context">変換コンテキスト</param>
    /// <param name="metadata">メタデータ</param>
    /// <param name="uiTransformations">UI指定の変換設定（列名→設定）。nullの場合は.oaidataのメタデータを使用</param>
    private void SetupTransformers(
        TransformationContext context,
        OaiDataMetadata metadata,
        Dictionary<string, TransformationConfig>? uiTransformations = null)
    {
        // Column infos are grouped by name ignoring case and the first entry of each group wins,
        // so duplicate names differing only in case cannot cause a duplicate key error.
        var factory = new TransformerFactory();
        var columnInfoDict = metadata.ColumnInfos
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Every analysis column gets exactly one registered transformer, including those whose
        // default type is None.
        foreach (var analysisColumn in metadata.Columns.AnalysisData)
        {
            TransformationConfig? transformConfig = null;

            // 優先順位: 1. UI指定 → 2. .oaidataメタデータ → 3. デフォルト推論
            if (uiTransformations != null && uiTransformations.TryGetValue(analysisColumn, out var uiConfig))
            {
                transformConfig = uiConfig;
                Serilog.Log.Debug("[DataPreparationService] UI変換設定を使用: {Feature} -> {Type}, MinFreq={MinFreq}, MaxCat={MaxCat}",
                    analysisColumn, uiConfig.Type, uiConfig.MinCategoryFrequency, uiConfig.MaxCategories);
            }
            else if (metadata.Transformations != null && metadata.Transformations.TryGetValue(analysisColumn, out var metaConfig))
            {
                transformConfig = metaConfig;
            }

            if (transformConfig != null)
            {
                var transformer = factory.CreateFromConfig(transformConfig);
                context.RegisterTransformer(analysisColumn, transformer);
            }
            else
            {
                // Without any explicit setting, the transformation type is inferred from the
                // column's scale and data type.
                var defaultType = GetDefaultTransformationType(analysisColumn, columnInfoDict);
                var transformer = factory.Create(defaultType);
                context.RegisterTransformer(analysisColumn, transformer);
                if (defaultType != TransformationType.None)
                {
                    Serilog.Log.Debug("[DataPreparationService] デフォルト変換を適用: {Feature} -> {Type}", analysisColumn, defaultType);
                }
            }
        }
    }

    /// <summary>
    /// ColumnInfoから推奨される変換タイプを取得
    /// </summary>
    internal static TransformationType GetDefaultTransformationType(string columnName, Dictionary<string, OaiColumnInfo> columnInfoDict)
    {
        // Columns without info get no transformation.
        if (!columnInfoDict.TryGetValue(columnName, out var columnInfo))
        {
            return TransformationType.None;
        }

        // Scale is checked before data type, so an ordinal integer column gets one-hot encoding
        // instead of standardization.
        if (columnInfo.ScaleType == ScaleType.Nominal || columnInfo.ScaleType == ScaleType.Ordinal)
        {
            return TransformationType.OneHot;
        }

        if (IsNumericDataType(columnInfo.DataType))
        {
            return TransformationType.Standardization;
        }

        return TransformationType.None;
    }

    private static bool IsNumericDataType(string dataType)
    {
        // Lowercasing first makes the match case-insensitive, e.g. "Int32" and "DOUBLE" both count
        // as numeric.
        return dataType.ToLowerInvariant() switch
        {
            "int" or "int32" or "int64" or "short" or "long" or "byte" => true,
            "float" or "double" or "single" or "decimal" => true,
            "numeric" => true,
            _ => false
        };
    }

    /// <summary>
    /// 行データからカラムごとのデータを抽出
    /// </summary>
    internal Dictionary<string, List<object?>> ExtractColumnData(List<DatasetRow> rows, CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<string, List<object?>>();
        // An empty input gives an empty map, since column names come from the first row.
        if (rows.Count == 0) return result;

        // 最初の行からカラム名を取得
        foreach (var columnName in rows[0].Features.Keys)
        {
            result[columnName] = new List<object?>();
        }

        int processedCount = 0;
        foreach (var row in rows)
        {
            // 大量データ時のキャンセルチェック（1000件ごと）
            if (processedCount % 1000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            foreach (var kvp in row.Features)
            {
                // Values are appended in row order, so index i in each list belongs to the i-th
                // row whenever every row has the same keys.
                if (result.TryGetValue(kvp.Key, out var list))
                {
                    list.Add(kvp.Value);
                }
            }
            processedCount++;
        }

        return result;
    }

    /// <summary>
    /// 行データを変換（IEnumerable遅延評価でメモリ使用量を抑制）
    /// </summary>
    internal IEnumerable<DatasetRow> TransformRows(
        List<DatasetRow> rows,
        TransformationContext context,
        CancellationToken cancellationToken = default)
    {
        // This is an iterator, so nothing runs until enumeration, and each new enumeration
        // transforms the rows again from the start.
        int processedCount = 0;
        foreach (var row in rows)
        {
            // 大量データ時のキャンセルチェック（100件ごと）
            if (processedCount % 100 == 0)
            {
                // Cancellation is checked at rows 0, 100, 200 and so on, only while the sequence
                // is being enumerated.
                cancellationToken.ThrowIfCancellationRequested();
            }

            var transformedFeatures = context.TransformRow(row.Features);
            // Each output row gets a new Features dictionary built from the transformed values, so
            // the input row's feature dictionary is left unchanged.
            yield return new DatasetRow
            {
                RaceId = row.RaceId,
                RaceDate = row.RaceDate,
                Features = transformedFeatures.ToDictionary(kv => kv.Key, kv => (object?)kv.Value),
                Identifiers = row.Identifiers,
                Target = row.Target
            };

            processedCount++;
        }
    }
}
