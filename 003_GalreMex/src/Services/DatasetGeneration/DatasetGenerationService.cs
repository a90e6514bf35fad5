/*
 * Turns a model configuration into either fitted transformation statistics or an OAIDATA dataset
 * file, reading rows from a horse-level or race-level extractor chosen per call. ComputeStatsAsync
 * holds every column value in memory and fits transformers against the converted targets.
 * GenerateOaiDataAsync refuses race-level configs, validates derived and imported feature
 * definitions and builds the output metadata. It then streams rows through imported-value
 * injection and derived-feature processing into an OaiDataWriter, one row at a time, before
 * finalizing. The helper validators, column registry and transformer factory are built once in the
 * constructor and shared by all calls; the imported-feature store is optional.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.DataExtraction;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.DatasetGeneration.Transformation;
using GalreMex.Services.ModelConfig;
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration;

/// <summary>
/// データセット生成サービスの実装
///
/// Domain/Nordatra.Datasetの機能を統合し、以下を提供:
/// - ColumnConfig統合設計
/// - 粒度対応（馬単位/レース単位）
/// - 新しいトランスフォーマー（ThresholdBin, WinRateEncoding, Vectorization, TargetTransformation等）
/// - OAIDATA v2形式出力
///
/// レース単位の学習データ生成は、ドメイン検証が安定するまで公開エントリポイントで
/// 明示的に拒否する。内部抽出器は検証用に保持する。
/// </summary>
public class DatasetGenerationService : IDatasetGenerationService
{
    /// <summary>
    /// Used both to construct extractors and to open short-lived scopes for read-only database
    /// access.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// These helpers are created in the constructor rather than resolved from the container, so
    /// each service instance owns its own copies.
    /// </summary>
    private readonly TransformerFactory _transformerFactory;
    private readonly ModelConfig.ColumnDefinitionRegistry _columnDefinitionRegistry;
    private readonly DerivedFeatures.FeatureSpecValidator _featureSpecValidator;
    private readonly ImportedFeatures.ImportedFeatureDefinitionValidator _importedFeatureValidator;
    /// <summary>
    /// Optional. When null, imported-feature validation reports the store as unavailable, the
    /// library index is null, and value lookups fall back to an empty lookup.
    /// </summary>
    private readonly ImportedFeatures.IImportedFeatureStore? _importedFeatureStore;

    /// <summary>
    /// The store parameter defaults to null, so the service can be constructed without
    /// imported-feature support.
    /// </summary>
    public DatasetGenerationService(
        IServiceProvider serviceProvider,
        ImportedFeatures.IImportedFeatureStore? importedFeatureStore = null)
    {
        _serviceProvider = serviceProvider;
        _transformerFactory = new TransformerFactory();
        _columnDefinitionRegistry = new ModelConfig.ColumnDefinitionRegistry();
        _featureSpecValidator = new DerivedFeatures.FeatureSpecValidator();
        _importedFeatureValidator = new ImportedFeatures.ImportedFeatureDefinitionValidator();
        _importedFeatureStore = importedFeatureStore;
    }

    /// <inheritdoc />
    public async Task<TransformationStats> ComputeStatsAsync(
        ModelConfig.Models.ModelConfig config,
        CancellationToken cancellationToken = default)
    {
        // A fresh extractor is built on every call for the configured granularity; an unknown
        // granularity throws here before any data is read.
        var extractor = GetExtractor(config.DataGranularity);

        // ColumnConfigを直接使用（事前展開は行わない）
        var columnData = new Dictionary<string, List<object?>>();
        // Targets line up index-for-index with the values in each columnData list, one entry per
        // row, which FitAllWithTarget below relies on.
        var targets = new List<double>();
        // Stays null until the first row arrives, so it also marks the empty-stream case checked
        // after the loop.
        HashSet<string>? actualColumnNames = null;

        int recordCount = 0;

        // レース単位の場合：統計計算用にDE-EXPAND（馬N_xxx → xxx）
        // 馬単位の場合：そのまま使用
        // 馬N_xxx カラムのベース名でトランスフォーマーを参照するため、
        // トランスフォーマーキーはベースカラム名（年齢等）を使用する。
        var extractorColumns = config.DataGranularity == DataGranularity.Race
            ? DeExpandRaceColumns(config.Columns)
            : config.Columns;

        // Uses config.PastRace as given. Because the stream comes from GetDataStream, past-race
        // columns appear only at horse granularity with past races enabled.
        await foreach (var row in GetDataStream(extractor, config, extractorColumns, config.PastRace, cancellationToken))
        {
            // 初回行目でのみカラム名を確定（動的カラムセット対応）
            if (actualColumnNames == null)
            {
                // Only first-row keys are collected. Later rows lose any extra keys, and rows
                // lacking a key contribute null through GetValueOrDefault, which keeps every list
                // the same length as targets.
                actualColumnNames = row.Features.Keys.ToHashSet();

                foreach (var col in actualColumnNames)
                {
                    columnData[col] = [];
                }
            }

            // 実際に存在するカラムのみデータ追加
            foreach (var col in actualColumnNames)
            {
                columnData[col].Add(row.Features.GetValueOrDefault(col));
            }

            // Non-numeric targets become 0.0 rather than failing: a string "3.5" yields 3.5, while
            // a bool or null yields 0.0.
            targets.Add(ConvertTargetToDouble(row.Target));
            recordCount++;
        }

        // カラムが1つも確定していない場合は空結果を返す
        if (actualColumnNames == null || recordCount == 0)
        {
            // With no rows, no transformers are set up or fitted, and the stats carry an empty
            // column map.
            return new TransformationStats
            {
                ConfigName = config.Name,
                TrainRecordCount = 0,
                ColumnStats = new Dictionary<string, ColumnStats>()
            };
        }

        // 学習・変換コンテキストを作成
        var context = new TransformationContext();

        // 全カラムスキャン後にトランスフォーマーを設定（カラム名ベースでマッチング）
        SetupTransformersFromColumnNames(context, actualColumnNames, config.Columns, config.Transformations, config.DataGranularity);

        // 学習（ベースカラムのトランスフォーマーが存在すれば完全対応）
        context.FitAllWithTarget(columnData, targets);

        // TrainRecordCount is the number of rows read from the stream in the loop above.
        return new TransformationStats
        {
            ConfigName = config.Name,
            TrainRecordCount = recordCount,
            ColumnStats = context.GetAllStats()
        };
    }

    /// <inheritdoc />
    /// <remarks>
    /// 設定されたデータ粒度に応じて馬単位またはレース単位の件数を取得する。
    /// </remarks>
    public async Task<int> GetRecordCountAsync(
        ModelConfig.Models.ModelConfig config,
        CancellationToken cancellationToken = default)
    {
        // Only config is checked. The count is delegated entirely to the extractor using
        // config.Filter, so its unit follows the chosen granularity.
        ArgumentNullException.ThrowIfNull(config);

        Serilog.Log.Information(
            "[DatasetGenerationService] GetRecordCountAsync 開始 - ConfigName: {ConfigName}",
            config.Name ?? "null");
        Serilog.Log.Information(
            "[DatasetGenerationService] DataGranularity: {Granularity}",
            config.DataGranularity);

        var extractor = GetExtractor(config.DataGranularity);
        Serilog.Log.Information(
            "[DatasetGenerationService] 抽出器タイプ: {Type}",
            extractor.GetType().Name);

        var count = await extractor.GetRecordCountAsync(config.Filter, cancellationToken);
        Serilog.Log.Information(
            "[DatasetGenerationService] GetRecordCountAsync 完了 - Count: {Count}",
            count);

        return count;
    }

    /// <inheritdoc />
    public async Task<OaiDataGenerationResult> GenerateOaiDataAsync(
        ModelConfig.Models.ModelConfig config,
        string outputPath,
        IProgress<GenerationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Argument problems throw before the try block, so they surface as exceptions rather than
        // as a failed result. Exceptions raised later are caught below and returned as an
        // OaiDataGenerationResult.
        ArgumentNullException.ThrowIfNull(config);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        Serilog.Log.Information(
            "[DatasetGenerationService] GenerateOaiDataAsync 開始 - ConfigName: {ConfigName}",
            config.Name ?? "null");
        Serilog.Log.Information(
            "[DatasetGenerationService] outputPath: {OutputPath}",
            outputPath);

        // Local wall-clock start, used for ProcessingTime on every return path.
        var startTime = DateTime.Now;
        // Accumulates the success fields; the early failure paths build and return separate result
        // objects instead.
        var result = new OaiDataGenerationResult { ConfigName = config.Name ?? string.Empty };

        try
        {
            // 0. レース単位の生成は現在未対応のため拒否する
            if (config.DataGranularity == DataGranularity.Race)
            {
                // Rejecting here means no extractor is created and no output file is touched for
                // race-level configs.
                Serilog.Log.Warning("[DatasetGenerationService] 未対応のレース単位生成を拒否しました");
                return new OaiDataGenerationResult
                {
                    Success = false,
                    ErrorMessage = "レース単位の学習データ生成は現在利用できません。この機能は近日対応予定です。現在は馬単位を選択してください。",
                    ConfigName = config.Name ?? string.Empty,
                    ProcessingTime = DateTime.Now - startTime
                };
            }

            Serilog.Log.Information("[DatasetGenerationService] 初期化開始");
            // Initializing is reported at 0 percent with zero totals because the record count is
            // not yet known.
            ReportProgress(progress, GenerationPhase.Initializing, 0, 0, 0);

            // 持込特徴量ライブラリを id 索引で 1 回読み、持込登録と派生自動調達で 1 往復にまとめる。
            IReadOnlyDictionary<string, ImportedFeatures.ImportedFeatureDefinition>? storeDefinitionsById = null;
            // The library is read only when derived specs exist. Otherwise storeDefinitionsById
            // stays null, and imported-feature validation below fetches the definitions itself
            // when it needs them.
            if (config.DerivedFeatures?.Specs is { Count: > 0 })
            {
                storeDefinitionsById = await GetStoreDefinitionsByIdAsync();
            }

            // 持込特徴量を派生評価順に登録し、派生が要求する注入限定特徴を補う。
            // 持込自体は空でも調達する。
            var resolvedImportedFeatures = ImportedFeatures.ImportedFeatureAutoProvisioning.ComputeEffective(
                config.ImportedFeatures, config.DerivedFeatures, storeDefinitionsById);

            // 1. 派生特徴量の検証（注入限定の持込を依存先として扱う）
            if (config.DerivedFeatures?.Specs is { Count: > 0 })
            {
                // Ids of injection-only imported definitions are passed to the derived validator
                // as available dependencies. The set is null when nothing was resolved.
                var injectedDependencyIds = resolvedImportedFeatures?.Definitions
                    ?.Where(d => d.InjectionOnly)
                    .Select(d => d.Id)
                    .ToHashSet();
                var errors = _featureSpecValidator.ValidateForGeneration(
                    config.DerivedFeatures, config, injectedDependencyIds);
                if (errors.Count > 0)
                {
                    // All validation messages are joined with " / " into a single error string.
                    var errorMessage = string.Join(" / ", errors);
                    Serilog.Log.Warning(
                        "[DatasetGenerationService] 派生特徴量の検証エラー: {Errors}",
                        errorMessage);
                    return new OaiDataGenerationResult
                    {
                        Success = false,
                        ErrorMessage = $"派生特徴量の検証エラー: {errorMessage}",
                        ConfigName = config.Name ?? string.Empty,
                        ProcessingTime = DateTime.Now - startTime
                    };
                }
            }

            // 2.1 持込特徴量の検証（有効化された持込 + 注入限定依存先）
            // 持込は馬単位(Horse 粒度)で生成される横結合 PK {RaceId, KettoNum} の値注入であるため、
            // レース単位の設定では利用できない。対象が無い場合はスキップする。
            var importedDefinitions = resolvedImportedFeatures?.Definitions;
            // The pattern is false for a null list as well as an empty one, so configs without
            // imported features skip both checks.
            if (importedDefinitions is { Count: > 0 })
            {
                if (config.DataGranularity != DataGranularity.Horse)
                {
                    const string granularityMessage =
                        "持込特徴量は馬単位(Horse 粒度)の学習データでのみ利用できます。" +
                        "レース単位の設定では持込特徴量を外してください。";
                    Serilog.Log.Warning(
                        "[DatasetGenerationService] 持込特徴量の粒度エラー: Granularity={Granularity}",
                        config.DataGranularity);
                    return new OaiDataGenerationResult
                    {
                        Success = false,
                        ErrorMessage = granularityMessage,
                        ConfigName = config.Name ?? string.Empty,
                        ProcessingTime = DateTime.Now - startTime
                    };
                }

                // Reuses the index read earlier when there is one, which avoids a second store
                // query.
                var importedErrors = await ValidateImportedFeaturesForGenerationAsync(
                    importedDefinitions, storeDefinitionsById);
                if (importedErrors.Count > 0)
                {
                    var errorMessage = string.Join(" / ", importedErrors);
                    Serilog.Log.Warning(
                        "[DatasetGenerationService] 持込特徴量の検証エラー: {Errors}",
                        errorMessage);
                    return new OaiDataGenerationResult
                    {
                        Success = false,
                        ErrorMessage = $"持込特徴量の検証エラー: {errorMessage}",
                        ConfigName = config.Name ?? string.Empty,
                        ProcessingTime = DateTime.Now - startTime
                    };
                }
            }

            // ========================================
            // デバッグ: 抽出開始前のConfig状態
            // ========================================
            Serilog.Log.Information(
                "[DatasetGenerationService] Config.Columns.Identifiers: {Count}件 = [{Items}]",
                config.Columns.Identifiers.Count,
                string.Join(", ", config.Columns.Identifiers));
            // Only the first ten analysis columns are logged by name; the remainder is reported as
            // a count.
            Serilog.Log.Information(
                "[DatasetGenerationService] Config.Columns.AnalysisData: {Count}件 = [{Items}]",
                config.Columns.AnalysisData.Count,
                string.Join(", ", config.Columns.AnalysisData.Take(10)));
            if (config.Columns.AnalysisData.Count > 10)
            {
                Serilog.Log.Information(
                    "[DatasetGenerationService] (残り{Remaining}件省略)",
                    config.Columns.AnalysisData.Count - 10);
            }

            // 3. データ抽出器を取得
            Serilog.Log.Information(
                "[DatasetGenerationService] データ抽出器取得 - Granularity: {Granularity}",
                config.DataGranularity);

            // Integrity warnings are read from this same instance after streaming, so the stream
            // must come from this object.
            var extractor = GetExtractor(config.DataGranularity);
            Serilog.Log.Information(
                "[DatasetGenerationService] 抽出器タイプ: {Type}",
                extractor.GetType().Name);

            // 4. レコード総数を取得
            Serilog.Log.Information("[DatasetGenerationService] レコード数取得開始");

            // Counted with config.Filter alone, before any MaxRecords cap. A zero count ends
            // generation before the output file is initialized.
            var totalRecords = await extractor.GetRecordCountAsync(config.Filter, cancellationToken);

            Serilog.Log.Information(
                "[DatasetGenerationService] レコード数: {Count}",
                totalRecords);

            if (totalRecords == 0)
            {
                Serilog.Log.Warning("[DatasetGenerationService] レコード数0のため失敗");
                return new OaiDataGenerationResult
                {
                    Success = false,
                    ErrorMessage = "条件に一致するデータがありません。",
                    ConfigName = config.Name ?? string.Empty,
                    ProcessingTime = DateTime.Now - startTime
                };
            }

            // Extraction starts at 5 percent; the streaming loop maps row progress into the range
            // from 5 to 90.
            ReportProgress(progress, GenerationPhase.ExtractingData, 5, 0, totalRecords);

            // ========================================
            // ストリーミング処理: 全データ読み込み前にファイル初期化
            // - メモリ効率: 全データをListにバッファリングしない
            // - 段階的書き込み: 行ごとにトランスフォーマー適用・書き込み
            // ========================================

            // 5. メタデータを作成
            // Note: 馬単位では FromModelConfig の結果の識別子を必須識別子で置き換える
            var metadata = OaiDataMetadata.FromModelConfig(config);

            // 持込特徴量の解決完了状態をメタデータに伝播(推論側の本番経路守衛に使う)。
            metadata.ImportedFeatures = resolvedImportedFeatures;

            // 特徴量カタログのスキーマ版をメタデータに記録する。
            metadata.CatalogVersion = Catalog.FeatureCatalog.ComputeCatalogVersion(
                metadata.DerivedFeatures, metadata.ImportedFeatures);

            // 値注入限定の持込はパイプラインから外して出力する
            // （横結合後の行で同定義を再度スケーリングすると二重正規化になるため）
            var selectedImportedFeatures = FilterDirectImportedFeatures(resolvedImportedFeatures);
            // Column registration and the scale lookup use this filtered set, while injection and
            // the value lookup below still use the full resolved set.
            var directImportedDefinitions = selectedImportedFeatures?.Definitions;

            // 馬単位の場合：
            // OAIDATA v2 の Python 訓練側では馬単位 YAML から特徴量行列を
            // 構築するため、analysis_data / identifiers を YAML に書き出す必要がある。
            if (config.DataGranularity == DataGranularity.Horse)
            {
                // Replaces whatever identifiers FromModelConfig produced with the fixed required
                // list, before any analysis columns are appended.
                AddRequiredIdentifiers(metadata);

                // 過去走カラムをmetadataに追加
                if (config.PastRace?.Enabled == true)
                {
                    // Appends the per-race past-race column names that AddPastRaceColumns derives
                    // from the configured count and selected keys.
                    AddPastRaceColumns(metadata, config.PastRace);
                }

                // 派生特徴量カラムをmetadataに追加
                if (config.DerivedFeatures?.Specs is { Count: > 0 })
                {
                    // Derived columns are appended after any past-race columns, in spec order.
                    AddDerivedFeatureColumns(metadata, config.DerivedFeatures);
                }

                // 持込特徴量カラムをmetadataに追加（派生と同じ扱い、Explicit スケール）
                if (directImportedDefinitions is { Count: > 0 })
                {
                    // The null-forgiving operator is backed by the check above: a non-empty
                    // definitions list means the filtered set is not null.
                    AddImportedFeatureColumns(metadata, selectedImportedFeatures!);
                }
            }

            // レース単位の場合：
            // 抽出には母体カラム名へ DE-EXPAND したカラム設定を使い、
            // metadata.Columns は Extractor の実カラム名（「馬1_年齢」等）へ展開して書き換える。
            ColumnConfig extractorColumns;
            if (config.DataGranularity == DataGranularity.Race)
            {
                extractorColumns = DeExpandRaceColumns(config.Columns);
                ExpandRaceMetadataColumns(metadata, extractorColumns);
            }
            else
            {
                // Horse-level extraction uses the configured columns unchanged.
                extractorColumns = config.Columns;
            }

            // Appending past-race, derived and imported columns can repeat names already in the
            // lists, so both lists are deduplicated before the writer receives the metadata.
            DeduplicateColumns(metadata.Columns.AnalysisData);
            DeduplicateColumns(metadata.Columns.Identifiers);

            // 6. OAIDATAライターを初期化
            await using var writer = new OaiDataWriter();
            // 派生特徴量・持込特徴量のスケールもライターのスケールルックアップに含める。
            var scaleTypeLookup = CreateScaleTypeLookup(
                config.DataGranularity, config.DerivedFeatures, selectedImportedFeatures);
            // Fields set later, such as the integrity warnings and RaceDateMax, are assigned on
            // the same metadata object that is passed here.
            await writer.InitializeAsync(outputPath, metadata, scaleTypeLookup);

            // 7. ストリーミング抽出 + 行ごとに書き込み（ストリーミング処理）
            var processedRecords = 0;
            var actualDataMaxDate = 0; // 実データ中の RaceDate 最大値（YYYYMMDD）
            // Denominator for progress. With 1000 matching records and MaxRecords 300 it is 300;
            // with MaxRecords 0 or below it is 1000.
            var maxRecordsToProcess = config.MaxRecords > 0
                ? Math.Min(totalRecords, config.MaxRecords)
                : totalRecords;

            var effectiveImportedSet = resolvedImportedFeatures;
            // Empty definitions are treated like none, so the store is not asked for a lookup.
            var storeBackedDefinitions = effectiveImportedSet?.Definitions is { Count: > 0 } providedDefinitions
                ? providedDefinitions
                : null;
            // Null is passed as the race-id filter.
            var importedFeatureLookup = storeBackedDefinitions is null
                ? ImportedFeatures.ImportedFeatureLookup.Empty
                : await LoadImportedFeatureLookupAsync(storeBackedDefinitions, null);

            // 派生特徴量が要求する過去走スコープを解決し、抽出に渡す過去走設定とする。
            var effectivePastRace = DerivedFeatures.DerivedFeaturePastRaceProvisioning.ComputeEffective(
                config.PastRace, config.DerivedFeatures,
                storeBackedDefinitions?.Select(d => d.Id).ToHashSet());

            // 派生が要求する（ラグ付き）持込系列を集める
            var importedPastSeriesRequirements =
                ImportedFeatures.ImportedFeaturePastSeriesRequirements.Collect(config.DerivedFeatures, effectiveImportedSet);

            // The stages nest from the inside out: extraction, then imported-value injection, then
            // derived-feature processing. Derived features are therefore computed on rows that
            // already carry imported values. The composed stream is consumed by the loop below.
            var dataStream = DerivedFeatures.DerivedFeatureStreamProcessor.Process(
                ImportedFeatures.ImportedFeatureStreamInjector.Process(
                    GetDataStream(extractor, config, extractorColumns, effectivePastRace, cancellationToken),
                    effectiveImportedSet,
                    importedFeatureLookup,
                    importedPastSeriesRequirements),
                config.DerivedFeatures);

            if (config.MaxRecords > 0)
            {
                Serilog.Log.Information(
                    "[DatasetGenerationService] レコード数制限: 最大{MaxRecords}件",
                    config.MaxRecords);
            }

            await foreach (var row in dataStream)
            {
                // The limit is checked before writing, so at most MaxRecords rows are written, and
                // the loop stops pulling from the stream at that point.
                if (config.MaxRecords > 0 && processedRecords >= config.MaxRecords)
                {
                    Serilog.Log.Information(
                        "[DatasetGenerationService] レコード数制限({MaxRecords}件)に達しました",
                        config.MaxRecords);
                    break;
                }

                // 1行ずつトランスフォーマー適用・書き込み
                await writer.WriteRowAsync(row);
                // RaceDate is compared as an integer, which orders correctly because the value is
                // in YYYYMMDD form.
                if (row.RaceDate > actualDataMaxDate)
                {
                    actualDataMaxDate = row.RaceDate;
                }
                processedRecords++;

                // 進捗報告（100行に1回）
                if (processedRecords % 100 == 0)
                {
                    // With 500 of 1000 rows done: 5 + (int)(85.0 * 500 / 1000) = 5 + 42 = 47,
                    // because the cast truncates 42.5.
                    var progressPercent = 5 + (int)(85.0 * processedRecords / maxRecordsToProcess);
                    ReportProgress(
                        progress,
                        GenerationPhase.ExtractingData,
                        progressPercent,
                        processedRecords,
                        maxRecordsToProcess,
                        row.RaceId);
                }
            }

            // 整合性違反で除外したレースの件数をメタデータと進捗に伝える
            int integrityWarningCount = 0;
            // Only the horse extractor exposes integrity warnings. For any other extractor the
            // count stays 0 and the metadata warning fields are left as built.
            if (extractor is HorseGranularityExtractor horseGranularityExtractor)
            {
                integrityWarningCount = horseGranularityExtractor.IntegrityWarningCount;
                metadata.IntegrityWarningCount = integrityWarningCount;
                metadata.IntegrityWarnings = horseGranularityExtractor.IntegrityWarnings;
                if (integrityWarningCount > 0)
                {
                    Serilog.Log.Warning(
                        "[DatasetGenerationService] 過去走データの確認で {Count} レースを学習対象から除外しました。",
                        integrityWarningCount);
                }
            }

            // Zero rows without any exclusions does not fail here; it proceeds to finalize, with
            // RaceDateMax left null.
            if (processedRecords == 0 && integrityWarningCount > 0)
            {
                result.ErrorMessage = "対象レースがすべて除外されたため、データセットを作成できませんでした。";
                result.IntegrityWarnings = metadata.IntegrityWarnings;
                result.ProcessingTime = DateTime.Now - startTime;
                ReportProgress(
                    progress,
                    GenerationPhase.Failed,
                    0,
                    0,
                    maxRecordsToProcess,
                    errorMessage: result.ErrorMessage,
                    integrityWarningCount: integrityWarningCount,
                    integrityWarnings: metadata.IntegrityWarnings);
                return result;
            }

            // 実データの日付範囲を YAML に記録する（行が 1 件以上ある場合のみ）
            metadata.RaceDateMax = actualDataMaxDate > 0 ? actualDataMaxDate : null;

            // 8. ファイナライズ（ファイル割り当て・YAML作成・全カラムnull削除）
            Serilog.Log.Information("[DatasetGenerationService] ファイナライズ開始");
            ReportProgress(progress, GenerationPhase.WritingFiles, 95, processedRecords, maxRecordsToProcess,
                integrityWarningCount: integrityWarningCount,
                integrityWarnings: metadata.IntegrityWarnings);

            // Finalization returns the written file path, record count and size, plus the columns
            // dropped because every row held null.
            var writeResult = await writer.FinalizeAsync();

            // 全カラムnull削除情報を記録
            if (writeResult.ExcludedColumns.Count > 0)
            {
                Serilog.Log.Warning(
                    "[DatasetGenerationService] 全行がnullのため除外されたカラム: {Columns}",
                    string.Join(", ", writeResult.ExcludedColumns));
                result.ExcludedColumns = writeResult.ExcludedColumns;
            }

            result.Success = true;
            result.IntegrityWarnings = metadata.IntegrityWarnings;
            result.FilePath = writeResult.FilePath;
            // RecordCount comes from the writer, not from the local processedRecords counter.
            result.RecordCount = writeResult.RecordCount;
            result.FileSize = writeResult.FileSize;
            result.ProcessingTime = DateTime.Now - startTime;
            // Copies the metadata value, which is null when no row had a positive RaceDate.
            result.RaceDateMax = metadata.RaceDateMax;

            // 学習データ閾値の判定用に、DB 現状の確定済み最新レース日を付与する。
            // DB 取得の失敗は警告に留めて null フォールバックする。
            result.LatestRaceDateInDb =
                await GetLatestConfirmedRaceDateAsync();

            ReportProgress(progress, GenerationPhase.Completed, 100, processedRecords, maxRecordsToProcess,
                integrityWarningCount: integrityWarningCount,
                integrityWarnings: metadata.IntegrityWarnings);

            Serilog.Log.Information(
                "[DatasetGenerationService] GenerateOaiDataAsync 完了 - Records: {Records}, FileSize: {Size}",
                writeResult.RecordCount,
                writeResult.FileSize);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns a failed result without reporting a Failed progress phase,
            // unlike other exceptions. The writer is disposed by its await using declaration on
            // this path too.
            Serilog.Log.Warning("[DatasetGenerationService] キャンセルされました");
            return new OaiDataGenerationResult
            {
                Success = false,
                ErrorMessage = "処理がキャンセルされました。",
                ConfigName = config.Name ?? string.Empty,
                ProcessingTime = DateTime.Now - startTime
            };
        }
        catch (Exception ex)
        {
            // Any other exception, including one thrown by a store lookup or by the writer, is
            // logged and converted into a failed result that carries only its message.
            Serilog.Log.Error(ex, "[DatasetGenerationService] エラー発生");
            ReportProgress(
                progress,
                GenerationPhase.Failed,
                0,
                0,
                0,
                errorMessage: ex.Message);
            return new OaiDataGenerationResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                ConfigName = config.Name ?? string.Empty,
                ProcessingTime = DateTime.Now - startTime
            };
        }

        // Reached when the try block runs to its end.
        return result;
    }

    // ========================================
    // プライベートメソッド
    // ========================================

    /// <summary>
    /// カラム名からスケール種別を解決するルックアップを作成
    /// （列定義のキー → 表示名 → ソースカラム → 派生特徴量 → 持込特徴量 → 過去走カラムの順で解決）
    /// </summary>
    private Func<string, ScaleType?> CreateScaleTypeLookup(
        DataGranularity granularity,
        DerivedFeatures.FeatureSpecSet? derivedFeatures = null,
        ImportedFeatures.ImportedFeatureSet? importedFeatures = null)
    {
        // All lookup dictionaries are built eagerly here and captured by the returned closure.
        var columnInfos = _columnDefinitionRegistry.GetColumns(granularity);

        var derivedScaleDict = new Dictionary<string, ScaleType>();
        if (derivedFeatures?.Specs != null)
        {
            foreach (var spec in derivedFeatures.Specs)
            {
                // When ids repeat, the first spec's scale is kept; specs with an empty id are
                // never registered.
                if (!string.IsNullOrEmpty(spec.Id) && !derivedScaleDict.ContainsKey(spec.Id))
                {
                    derivedScaleDict[spec.Id] = spec.OutputScale;
                }
            }
        }

        var importedScaleDict = new Dictionary<string, ScaleType>();
        if (importedFeatures?.Definitions != null)
        {
            foreach (var definition in importedFeatures.Definitions)
            {
                if (!string.IsNullOrEmpty(definition.Id) && !importedScaleDict.ContainsKey(definition.Id))
                {
                    importedScaleDict[definition.Id] = definition.Scale;
                }
            }
        }

        // Grouping keeps the first scale for a repeated key. The name dictionary below needs
        // unique names, because ToDictionary throws on a duplicate.
        var keyDict = columnInfos
            .GroupBy(c => c.Key)
            .ToDictionary(g => g.Key, g => g.First().Scale);
        var nameDict = columnInfos.ToDictionary(c => c.Name, c => c.Scale);

        var sourceKeyDict = new Dictionary<string, ScaleType>();
        foreach (var columnInfo in columnInfos)
        {
            if (columnInfo.SourceColumns != null)
            {
                foreach (var sourceColumn in columnInfo.SourceColumns)
                {
                    // A source column listed by several definitions takes the scale of the first
                    // definition that lists it.
                    if (!sourceKeyDict.ContainsKey(sourceColumn))
                    {
                        sourceKeyDict[sourceColumn] = columnInfo.Scale;
                    }
                }
            }
        }

        return columnName =>
        {
            // A name that is both a registry key and a derived spec id resolves to the registry
            // scale, because the registry lookups run first.
            if (keyDict.TryGetValue(columnName, out var scale))
            {
                return scale;
            }

            if (nameDict.TryGetValue(columnName, out scale))
            {
                return scale;
            }

            if (sourceKeyDict.TryGetValue(columnName, out scale))
            {
                return scale;
            }

            if (derivedScaleDict.TryGetValue(columnName, out scale))
            {
                return scale;
            }

            if (importedScaleDict.TryGetValue(columnName, out scale))
            {
                return scale;
            }

            // 過去走カラム（pastN_xxx）はベースキーの定義から解決
            if (columnName.StartsWith("past") && columnName.Contains('_'))
            {
                // For a name such as past3_xyz the base key is everything after the first
                // underscore, here xyz. A name ending in that underscore yields no base key and
                // falls through to the later checks.
                var underscoreIndex = columnName.IndexOf('_');
                if (underscoreIndex > 0 && underscoreIndex < columnName.Length - 1)
                {
                    var baseKey = columnName.Substring(underscoreIndex + 1);
                    if (PastRaceColumnKeys.Definitions.TryGetValue(baseKey, out var pastDefinition))
                    {
                        return pastDefinition.Scale;
                    }
                }
            }

            // TorokuRaceCount is looked up in the past-race definitions only after every other
            // source has missed.
            if (columnName == "TorokuRaceCount" &&
                PastRaceColumnKeys.Definitions.TryGetValue("TorokuRaceCount", out var torokuDefinition))
            {
                return torokuDefinition.Scale;
            }

            // Null means no scale is known for this column name.
            return null;
        };
    }

    /// <summary>
    /// 設定された粒度に対応するデータ抽出器を取得
    /// </summary>
    /// <param name="granularity">データ粒度</param>
    /// <returns>粒度に対応したデータ抽出器</returns>
    /// <exception cref="ArgumentException">未知の粒度が指定された場合</exception>
    private IDataExtractor GetExtractor(DataGranularity granularity)
    {
        // Each call constructs a new extractor, so per-extractor state such as integrity warnings
        // is not shared between calls.
        return granularity switch
        {
            DataGranularity.Horse => new HorseGranularityExtractor(_serviceProvider),
            DataGranularity.Race => new RaceGranularityExtractor(_serviceProvider),
            _ => throw new ArgumentException($"Unknown granularity: {granularity}")
        };
    }

    /// <summary>
    /// 過去走データを含む可能性があるデータストリームを取得
    /// </summary>
    private static IAsyncEnumerable<DatasetRow> GetDataStream(
        IDataExtractor extractor,
        ModelConfig.Models.ModelConfig config,
        ModelConfig.Models.ColumnConfig columns,
        ModelConfig.Models.PastRaceConfig? pastRace,
        CancellationToken cancellationToken)
    {
        // 馬単位 + PastRace有効時は過去走対応の抽出を呼び出す。
        if (config.DataGranularity == DataGranularity.Horse &&
            pastRace?.Enabled == true)
        {
            // IDataExtractorには過去走機能がないので、具体的な型にキャスト
            if (extractor is HorseGranularityExtractor horseExtractor)
            {
                Serilog.Log.Information(
                    "[DatasetGenerationService] 過去走データを含めて抽出 - PastRaceCount: {Count}, SelectedColumns: {Columns}",
                    pastRace.PastRaceCount,
                    pastRace.SelectedColumnKeys.Count);
                // The third argument is null on both extraction paths. A past-race request with a
                // non-horse extractor falls through to plain extraction below.
                return horseExtractor.ExtractWithPastRaceAsync(
                    config.Filter, columns, null, pastRace, cancellationToken);
            }
        }

        // 通常の抽出
        return extractor.ExtractAsync(
            config.Filter, columns, null, cancellationToken);
    }

    /// <summary>
    /// 必須識別子をOAIDATAメタデータに追加
    /// </summary>
    /// <param name="metadata">OAIDATAメタデータ</param>
    private static void AddRequiredIdentifiers(OaiDataMetadata metadata)
    {
        // 馬単位学習で使用される必須識別子（HorseGranularityExtractor のfield名に対応）
        var requiredIdentifiers = new[]
        {
            "RaceId",
            "KettoNum",
            "Umaban",
            "ActualRank",
            "FinalOdds",
            "FinalPlaceOddsMin",
            "FinalPlaceOddsMax",
            "Time"
        };

        // Clearing first drops any identifiers copied from the model config, leaving exactly these
        // eight, in this order.
        metadata.Columns.Identifiers.Clear();
        metadata.Columns.Identifiers.AddRange(requiredIdentifiers);

        Serilog.Log.Debug(
            "[DatasetGenerationService] 必須識別子を設定: {Identifiers}",
            string.Join(", ", requiredIdentifiers));
    }

    /// <summary>
    /// 過去走カラムをOAIDATAメタデータに追加
    /// </summary>
    /// <param name="metadata">OAIDATAメタデータ</param>
    /// <param name="pastRaceConfig">過去走設定</param>
    private static void AddPastRaceColumns(OaiDataMetadata metadata, PastRaceConfig pastRaceConfig)
    {
        var addedColumns = new List<string>();

        // TorokuRaceCount（選択されている場合のみ）
        if (pastRaceConfig.SelectedColumnKeys.Contains("TorokuRaceCount"))
        {
            metadata.Columns.AnalysisData.Add("TorokuRaceCount");
            addedColumns.Add("TorokuRaceCount");
        }

        // 過去N走カラム（N = 1 .. PastRaceCount）
        for (int n = 1; n <= pastRaceConfig.PastRaceCount; n++)
        {
            // exists は各過去走ごとに常に追加
            var existsKey = PastRaceColumnKeys.GetPastNKey("exists", n);
            // With PastRaceCount 2 and selected keys TorokuRaceCount and A, the list gains
            // TorokuRaceCount, then exists and A for race 1, then exists and A for race 2: five
            // columns in all. A count of 0 adds only TorokuRaceCount, and only if it is selected.
            metadata.Columns.AnalysisData.Add(existsKey);
            addedColumns.Add(existsKey);

            // 各カラムを過去N走版として追加
            foreach (var colKey in pastRaceConfig.SelectedColumnKeys)
            {
                // Skipping exists stops it from being added twice per race, and TorokuRaceCount is
                // not a per-race column.
                if (colKey == "TorokuRaceCount" ||
                    colKey == "exists")
                {
                    continue;
                }

                var pastKey = PastRaceColumnKeys.GetPastNKey(colKey, n);
                metadata.Columns.AnalysisData.Add(pastKey);
                addedColumns.Add(pastKey);
            }
        }

        Serilog.Log.Information(
            "[DatasetGenerationService] 過去走カラムを追加: {Count}件",
            addedColumns.Count);
    }

    /// <summary>
    /// 派生特徴量カラムをOAIDATAメタデータに追加
    /// </summary>
    /// <param name="metadata">OAIDATAメタデータ</param>
    /// <param name="derivedFeatures">派生特徴量定義</param>
    private static void AddDerivedFeatureColumns(OaiDataMetadata metadata, DerivedFeatures.FeatureSpecSet derivedFeatures)
    {
        foreach (var spec in derivedFeatures.Specs)
        {
            // Specs with an empty id are skipped, as in the scale lookup. The logged count still
            // includes them.
            if (!string.IsNullOrEmpty(spec.Id))
            {
                metadata.Columns.AnalysisData.Add(spec.Id);
            }
        }

        Serilog.Log.Information(
            "[DatasetGenerationService] 派生特徴量カラムを追加: {Count}件",
            derivedFeatures.Specs.Count);
    }

    /// <summary>
    /// 持込特徴量カラムをOAIDATAメタデータの analysis_data に追加(派生と同じ扱い、Explicit スケール)。
    /// 注入済みの列は派生と同じくパイプラインを下流へ流れる。
    /// </summary>
    /// <param name="metadata">OAIDATAメタデータ</param>
    /// <param name="importedFeatures">持込特徴量定義</param>
    private static void AddImportedFeatureColumns(OaiDataMetadata metadata, ImportedFeatures.ImportedFeatureSet importedFeatures)
    {
        foreach (var definition in importedFeatures.Definitions)
        {
            // Definitions with an empty id are skipped. The logged count covers every definition
            // in the set.
            if (!string.IsNullOrEmpty(definition.Id))
            {
                metadata.Columns.AnalysisData.Add(definition.Id);
            }
        }

        Serilog.Log.Information(
            "[DatasetGenerationService] 持込特徴量カラムを追加: {Count}件",
            importedFeatures.Definitions.Count);
    }

    /// <summary>
    /// 持込特徴量定義の生成時検証（ImportedFeatureDefinitionValidator）を行う。
    /// storeDefinitionsById は派生自動調達で既に引いたライブラリ索引を再利用し、
    /// 重複クエリを避けるためのもの (null の場合はここで引く)。
    /// </summary>
    private async Task<IReadOnlyList<string>> ValidateImportedFeaturesForGenerationAsync(
        IReadOnlyList<ImportedFeatures.ImportedFeatureDefinition> configDefinitions,
        IReadOnlyDictionary<string, ImportedFeatures.ImportedFeatureDefinition>? storeDefinitionsById = null)
    {
        // Without a store, every config is rejected with a single message, because its definitions
        // cannot be checked against the library.
        if (_importedFeatureStore is null)
        {
            return new List<string> { "持込特徴量ストアが利用できません。" };
        }

        // When the index is fetched here, ToDictionary throws on a duplicate id, and that
        // exception reaches the caller's general catch.
        var storeDefinitions = storeDefinitionsById
            ?? (await _importedFeatureStore.GetAllDefinitionsAsync())
                .ToDictionary(d => d.Id);

        return _importedFeatureValidator.ValidateForGeneration(
            configDefinitions,
            storeDefinitions);
    }

    /// <summary>
    /// 持込特徴量ライブラリを id 索引の Dictionary として 1 往復で取得する
    /// (持込登録と派生自動調達を同一索引で行う 1 往復 API)。
    /// ストアが無い場合や取得失敗時は null を返す。
    /// </summary>
    private async Task<IReadOnlyDictionary<string, ImportedFeatures.ImportedFeatureDefinition>?> GetStoreDefinitionsByIdAsync()
    {
        if (_importedFeatureStore is null)
        {
            return null;
        }

        try
        {
            var storeDefinitions = await _importedFeatureStore.GetAllDefinitionsAsync();
            // A null result from the store yields a null index.
            return storeDefinitions?.ToDictionary(d => d.Id);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failures, including a duplicate id rejected by ToDictionary, become a warning and a
            // null index, so generation continues without the library. Cancellation is rethrown
            // instead.
            Serilog.Log.Warning(
                ex,
                "[DatasetGenerationService] 持込特徴量ライブラリの照会に失敗しました(派生の自動調達はスキップされます)");
            return null;
        }
    }

    /// <summary>
    /// 値注入のみの持込定義をパイプラインから外した特徴量セットを返す。
    /// 横結合後の行で同定義を再度スケーリングすると二重正規化になるため、
    /// 値注入限定の持込定義はパイプラインに流さない。
    /// 注入限定の定義が無い場合は元のセットをそのまま返す。
    /// </summary>
    private static ImportedFeatures.ImportedFeatureSet? FilterDirectImportedFeatures(
        ImportedFeatures.ImportedFeatureSet? set)
    {
        if (set?.Definitions is null)
        {
            return set;
        }

        // Returning the same instance when nothing is injection-only avoids making a copy.
        if (!ImportedFeatures.ImportedFeatureAutoProvisioning.HasInjectionOnly(set))
        {
            return set;
        }

        // The copy keeps Version and preserves the order of the remaining definitions.
        return new ImportedFeatures.ImportedFeatureSet
        {
            Version = set.Version,
            Definitions = set.Definitions.Where(d => !d.InjectionOnly).ToList()
        };
    }

    private Task<ImportedFeatures.ImportedFeatureLookup> LoadImportedFeatureLookupAsync(
        IReadOnlyList<ImportedFeatures.ImportedFeatureDefinition> definitions,
        IReadOnlyCollection<string>? raceIdFilter)
    {
        // With no store the lookup is empty, so injection has no values to supply.
        if (_importedFeatureStore is null)
        {
            return Task.FromResult(ImportedFeatures.ImportedFeatureLookup.Empty);
        }

        return _importedFeatureStore.LoadLookupAsync(definitions, raceIdFilter);
    }

    /// <summary>
    /// 重複する特徴量列名を除去する（初出の順序を保持）。
    /// YAML/parquet へ重複キーを書かず、学習経路でのサイレント位置ずれを防ぐ。
    /// </summary>
    private static void DeduplicateColumns(List<string> columns)
    {
        // Example: [a, b, a, c, b] becomes [a, b, c], and the warning lists a, b.
        var seen = new HashSet<string>();
        var deduplicated = new List<string>(columns.Count);
        var removed = new List<string>();
        foreach (var column in columns)
        {
            if (seen.Add(column))
            {
                deduplicated.Add(column);
            }
            else
            {
                removed.Add(column);
            }
        }

        // The list is rewritten in place, and only when something was removed, so every holder of
        // the same list reference sees the result.
        if (removed.Count > 0)
        {
            columns.Clear();
            columns.AddRange(deduplicated);
            Serilog.Log.Warning(
                "[DatasetGenerationService] 重複した特徴量列を除去しました: {Columns}",
                string.Join(", ", removed.Distinct()));
        }
    }

    /// <summary>
    /// ターゲット値をdouble型に変換(変換できない値は0)
    /// </summary>
    /// <param name="value">ターゲット値（object型）</param>
    /// <returns>double型の値</returns>
    private static double ConvertTargetToDouble(object? value)
    {
        // Each numeric type widens to double, with decimal needing an explicit cast. Strings parse
        // with double.TryParse, and anything else, including null and bool, becomes 0.0.
        return value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            decimal dec => (double)dec,
            string s when double.TryParse(s, out var result) => result,
            _ => 0.0
        };
    }

    /// <summary>
    /// 現在の DB 状態から確定済みレース馬の最新レース日（YYYYMMDD）を取得する。
    /// 既存のレース確定フィルタの定義（<see cref="ConfirmedRaceCriteria"/>）を共通利用し、
    /// 専用スコープで短命に参照する。取得失敗時は null（判定側は安全側に倒す）。
    /// </summary>
    public async Task<int?> GetLatestConfirmedRaceDateAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A new scope per call keeps the read-only context short-lived; it is disposed when
            // the method exits.
            using var scope = _serviceProvider.CreateScope();
            var reader = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

            // Casting to int? makes MaxAsync return null instead of throwing when there are no
            // confirmed rows.
            var latest = await ConfirmedRaceCriteria.RaceHorses(reader)
                .MaxAsync(se => (int?)se.RaceDate, cancellationToken);

            // Both a null result and 0 are reported as null.
            return latest is > 0 ? latest : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown; only other failures are swallowed.
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                ex,
                "[DatasetGenerationService] DB 確定済み最新レース日の取得に失敗したため鮮度記録を省略します");
            return null;
        }
    }

    /// <summary>
    /// 進捗報告ヘルパー
    /// </summary>
    /// <param name="progress">進捗レポーター（nullable）</param>
    /// <param name="phase">現在のフェーズ</param>
    /// <param name="overallProgress">全体進捗率（0-100）</param>
    /// <param name="processedRecords">処理済みレコード数</param>
    /// <param name="totalRecords">総レコード数</param>
    /// <param name="currentItem">現在処理中のアイテム</param>
    /// <param name="errorMessage">エラーメッセージ（Failedフェーズ時）</param>
    private static void ReportProgress(
        IProgress<GenerationProgress>? progress,
        GenerationPhase phase,
        int overallProgress,
        int processedRecords,
        int totalRecords,
        string? currentItem = null,
        string? errorMessage = null,
        int integrityWarningCount = 0,
        IntegrityWarningSummary? integrityWarnings = null)
    {
        // Nothing is reported when progress is null. StartTime is stamped with the time of this
        // report, not the start of generation.
        progress?.Report(new GenerationProgress
        {
            Phase = phase,
            OverallProgress = overallProgress,
            ProcessedRecords = processedRecords,
            TotalRecords = totalRecords,
            CurrentItem = currentItem,
            ErrorMessage = errorMessage,
            IntegrityWarningCount = integrityWarningCount,
            IntegrityWarnings = integrityWarnings,
            StartTime = DateTime.Now
        });
    }

    /// <summary>
    /// レース単位の単行カラム名から馬単位の母体カラム名を復元する
    /// RaceGranularityExtractor は analysis_data を母体名から馬1_母体名 ～ 馬18_母体名 へ
    /// 展開するため、馬N_ プレフィックスを除去して母体名を返す。
    /// </summary>
    /// <param name="actualColumnName">抽出結果の実カラム名</param>
    /// <param name="granularity">データ粒度</param>
    /// <returns>母体カラム名</returns>
    private static string GetBaseColumnName(string actualColumnName, DataGranularity granularity)
    {
        if (granularity == DataGranularity.Race)
        {
            // Example: 馬12_年齢 yields 年齢. A name without the prefix, or any name at horse
            // granularity, is returned unchanged.
            var match = System.Text.RegularExpressions.Regex.Match(
                actualColumnName,
                @"^馬\d+_(.+)$");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
        }

        return actualColumnName;
    }

    /// <summary>
    /// 実際に抽出されたカラム名セットからトランスフォーマーをセットアップ
    /// ベースカラム名（年齢、性別等）でトランスフォーマーを参照し、
    /// 実際のカラム名（馬1_年齢等）で登録する
    /// </summary>
    private void SetupTransformersFromColumnNames(
        TransformationContext context,
        HashSet<string> actualColumnNames,
        ModelConfig.Models.ColumnConfig columns,
        Dictionary<string, ModelConfig.Models.TransformationConfig> transformations,
        DataGranularity granularity)
    {
        // Each actual column, such as every 馬N_ variant of one base name, gets its own
        // transformer, created from the same configuration.
        foreach (var actualCol in actualColumnNames)
        {
            // Matching uses the base name but registration uses the actual name. Columns that
            // match neither transformations nor the given AnalysisData, such as identifiers, get
            // no transformer.
            var baseCol = GetBaseColumnName(actualCol, granularity);

            // ベースカラム名でトランスフォーマーを検索
            if (transformations.TryGetValue(baseCol, out var transformConfig))
            {
                var transformer = _transformerFactory.CreateFromConfig(transformConfig);
                context.RegisterTransformer(actualCol, transformer);
            }
            else if (columns.AnalysisData.Contains(baseCol))
            {
                // 分析対象だが変換設定がない場合は None を適用
                var noneTransformer = _transformerFactory.Create(TransformationType.None);
                context.RegisterTransformer(actualCol, noneTransformer);
            }
            // IdentifierやTargetはトランスフォーマー不要
        }
    }

    /// <summary>
    /// config.Columns.AnalysisData から馬N_プレフィックスを剥がして母体名のみ残した
    /// コピーを返す。Identifiers はそのまま引き継ぐ。
    /// </summary>
    private static ColumnConfig DeExpandRaceColumns(ColumnConfig originalColumns)
    {
        var result = new ColumnConfig();
        // Identifiers are copied unchanged.
        result.Identifiers.AddRange(originalColumns.Identifiers);

        // 翻訳済みカラム名 → 元の母体名の逆引き表（ColumnKeys.ToDisplayName）
        var displayToOriginal = new Dictionary<string, string>();
        // If two keys share a display name, the key enumerated later wins the reverse entry.
        foreach (var kvp in ColumnKeys.ToDisplayName)
        {
            displayToOriginal[kvp.Value] = kvp.Key;
        }

        // 馬N_ 付きのカラムは母体名（重複なし）へ戻し、それ以外はそのまま残す
        var originals = new HashSet<string>();
        foreach (var col in originalColumns.AnalysisData)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                col,
                @"^馬\d+_(.+)$");
            if (match.Success)
            {
                var basePart = match.Groups[1].Value;
                // Example: 馬1_X and 馬2_X both reduce to X, which is mapped back to its original
                // key when X is a known display name; the set keeps a single copy.
                if (displayToOriginal.TryGetValue(basePart, out var origKey))
                {
                    basePart = origKey;
                }
                originals.Add(basePart);
            }
            else
            {
                // Unprefixed columns keep their original order and come before the base names.
                result.AnalysisData.Add(col);
            }
        }

        // 母体名はレース単位カラムの後に追加する
        result.AnalysisData.AddRange(originals);

        Serilog.Log.Debug(
            "[DatasetGenerationService] DeExpandRaceColumns: {OriginalCount}件 → {BaseCount}件 (レース: {RaceCount}, 馬ベース: {HorseBaseCount})",
            originalColumns.AnalysisData.Count,
            result.AnalysisData.Count,
            result.AnalysisData.Count - originals.Count,
            originals.Count);

        return result;
    }

    /// <summary>
    /// レース単位 Metadata の AnalysisData を Extractor の実カラム名（馬N_母体名）に展開して更新する。
    /// レース単位カラムはそのまま残し、それ以外は馬1～馬18 のプレフィックス付きカラムへ展開する。
    /// Identifiers はそのまま引き継ぐ。
    /// </summary>
    private static void ExpandRaceMetadataColumns(OaiDataMetadata metadata, ColumnConfig extractorColumns)
    {
        var expandedColumns = new ColumnConfig();
        expandedColumns.Identifiers.AddRange(metadata.Columns.Identifiers);
        foreach (var col in extractorColumns.AnalysisData)
        {
            // Race-level keys stay single. Every other column becomes 18 prefixed names, so 3
            // non-race columns yield 54 entries.
            if (RaceGranularityExtractor.IsRaceColumnKey(col))
            {
                expandedColumns.AnalysisData.Add(col);
                continue;
            }

            for (int num = 1; num <= 18; num++)
            {
                expandedColumns.AnalysisData.Add($"馬{num}_{col}");
            }
        }

        // Replacing the whole ColumnConfig keeps the identifiers copied above.
        metadata.Columns = expandedColumns;

        Serilog.Log.Debug(
            "[DatasetGenerationService] ExpandRaceMetadataColumns: 展開後 {Count}件",
            metadata.Columns.AnalysisData.Count);
    }
}
