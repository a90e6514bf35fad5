/*
 * Streams one dataset row per runner of the races that pass the filter, and builds the matching
 * column schema. BuildFilteredQuery narrows runner entries to the filtered race ids. The extract
 * methods then walk those entries ordered by race and horse number, fetch the odds once per race,
 * and fill identifiers, features and the target through FeatureCatalog. ExtractWithPastRaceAsync
 * also adds past-run columns through IPastRaceExtractor and IDataIntegrityChecker. It holds each
 * race's rows in a buffer so that any integrity warning drops the whole race and is tallied in
 * IntegrityWarnings. That summary is reset whenever an extraction starts, so it is only meaningful
 * after enumeration has finished.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using JvLinkWrapper.Models;
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.DatasetGeneration.Models;
using Serilog;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

/// <summary>
/// 出走馬単位でデータを抽出するExtractor
/// </summary>
public class HorseGranularityExtractor : BaseDataExtractor
{
    /// <summary>
    /// These keys are written to every row's identifiers and come first in every schema, whatever
    /// the column config asks for. Optional identifier keys that repeat one of them are skipped, so
    /// each key is written once.
    /// </summary>
    private static readonly string[] RequiredIdentifierKeys =
    [
        "RaceId",
        "KettoNum",
        "Umaban",
        "ActualRank",
        "FinalOdds",
        "FinalPlaceOddsMin",
        "FinalPlaceOddsMax",
        "Time"
    ];

    /// <summary>前回の抽出で整合性警告により除外したレース数</summary>
    public int IntegrityWarningCount => IntegrityWarnings.TotalRaceCount;

    /// <summary>前回の抽出で学習対象から除外したレースの整合性観点別件数</summary>
    public IntegrityWarningSummary IntegrityWarnings { get; private set; } = new();

    public HorseGranularityExtractor(IServiceProvider serviceProvider)
        : base(serviceProvider)
    {
    }

    public override DataGranularity Granularity => DataGranularity.Horse;

    /// <summary>
    /// Counts the filtered runner entries in the database. ExtractAsync skips entries whose race
    /// row is missing, and the past-run extraction drops whole races that have warnings, so this
    /// count can be higher than the number of rows actually yielded.
    /// </summary>
    public override async Task<int> GetRecordCountAsync(FilterConfig filter, CancellationToken cancellationToken = default)
    {
        // The scope and its read-only data service live only for this count and are disposed on
        // return.
        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

        var query = BuildFilteredQuery(data, filter);
        return await query.CountAsync(cancellationToken);
    }

    public override async IAsyncEnumerable<DatasetRow> ExtractAsync(
        FilterConfig filter,
        ColumnConfig columns,
        TargetConfig target,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Resets the summary so that values from an earlier extraction are not reported. This path
        // never adds warnings, so after a plain extraction the summary stays empty.
        IntegrityWarnings = new IntegrityWarningSummary();
        // In an async iterator the scope stays alive while the caller is still enumerating, and it
        // is disposed when enumeration ends or the enumerator is disposed.
        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

        var query = BuildFilteredQuery(data, filter);
        // Ordering by RaceId keeps all entries of a race together, so the odds cache below is
        // refreshed only once per race instead of on every alternation.
        query = query.OrderBy(se => se.RaceId).ThenBy(se => se.Umaban);

        string? currentRaceId = null;
        O1? currentOdds = null;

        await foreach (var horse in query.AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            // Looks up the race once per entry, even inside the same race. An entry whose race row
            // is not found produces no row at all.
            var race = await data.Races.FirstOrDefaultAsync(r => r.Id == horse.RaceId, cancellationToken);
            if (race == null) continue;

            // オッズテーブルはレース単位なので、キャッシュして効率化
            if (currentRaceId != horse.RaceId)
            {
                currentRaceId = horse.RaceId;
                // DataKubun is compared as a string, so descending order puts "5" before "4". If
                // neither exists, currentOdds stays null and the null is passed on to the feature
                // extractors.
                currentOdds = await data.WinPlaceOdds
                    .Where(o => o.RaceId == horse.RaceId && (o.DataKubun == "4" || o.DataKubun == "5"))
                    .OrderByDescending(o => o.DataKubun) // "5"（確定）を "4"（中間）より優先して取得
                    .FirstOrDefaultAsync(cancellationToken);
            }

            var row = new DatasetRow
            {
                RaceId = horse.RaceId,
                RaceDate = race.RaceDate
            };

            // 必須の識別列
            foreach (var key in RequiredIdentifierKeys)
            {
                // Unknown keys come back as null, so the key is still present in the row with a
                // null value.
                var value = GetColumnValue(horse, race, currentOdds, key);
                row.Identifiers[key] = value;
            }

            // オプションの識別列
            foreach (var key in columns.Identifiers)
            {
                if (!RequiredIdentifierKeys.Contains(key))
                {
                    var value = GetColumnValue(horse, race, currentOdds, key);
                    row.Identifiers[key] = value;
                }
            }

            // 分析用データ列
            foreach (var key in columns.AnalysisData)
            {
                var value = GetColumnValue(horse, race, currentOdds, key);
                row.Features[key] = value;
            }

            // 目標変数
            if (target != null)
            {
                // When no target is configured, row.Target stays at its default and the row is
                // still yielded.
                row.Target = GetTargetValue(horse, race, target);
            }

            yield return row;
        }
    }

    public override DatasetSchema CreateSchema(ColumnConfig columns, TargetConfig target, Dictionary<string, TransformationConfig> transformations)
    {
        var schema = new DatasetSchema
        {
            Granularity = DataGranularity.Horse
        };

        // 必須の識別列を追加
        foreach (var key in RequiredIdentifierKeys)
        {
            // Schema columns are added in the same group order as ExtractAsync fills rows:
            // required identifiers, then optional identifiers, then features.
            schema.IdentifierColumns.Add(CreateColumnDefinition(key, transformations));
        }

        // オプションの識別列を追加
        foreach (var key in columns.Identifiers)
        {
            if (!RequiredIdentifierKeys.Contains(key))
            {
                schema.IdentifierColumns.Add(CreateColumnDefinition(key, transformations));
            }
        }

        // 分析用データ列を追加
        foreach (var key in columns.AnalysisData)
        {
            var col = CreateColumnDefinition(key, transformations);
            schema.FeatureColumns.Add(col);
        }

        // 目標変数
        if (target != null)
        {
            // Without a target, TargetColumn is left at the schema's default.
            schema.TargetColumn = CreateTargetColumnDefinition(target);
        }

        return schema;
    }

    /// <summary>
    /// 過去走データ付きでデータを抽出
    /// </summary>
    public async IAsyncEnumerable<DatasetRow> ExtractWithPastRaceAsync(
        FilterConfig filter,
        ColumnConfig columns,
        TargetConfig target,
        PastRaceConfig pastRaceConfig,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reset before the branch. The delegated ExtractAsync resets it again, which leaves it
        // empty in the same way.
        IntegrityWarnings = new IntegrityWarningSummary();
        // 過去走データが無効の場合は通常のExtractAsyncを使用
        if (pastRaceConfig == null || !pastRaceConfig.Enabled)
        {
            // When past runs are disabled, rows are neither buffered nor checked for integrity,
            // and no jockey comparison feature is added.
            await foreach (var row in ExtractAsync(filter, columns, target, cancellationToken))
            {
                yield return row;
            }
            yield break;
        }

        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();
        // Both services come from the same scope as the data service and are disposed with it when
        // enumeration ends.
        var pastRaceExtractor = scope.ServiceProvider.GetRequiredService<IPastRaceExtractor>();
        var integrityChecker = scope.ServiceProvider.GetRequiredService<IDataIntegrityChecker>();

        var query = BuildFilteredQuery(data, filter);
        query = query.OrderBy(se => se.RaceId).ThenBy(se => se.Umaban);

        string? currentRaceId = null;
        O1? currentOdds = null;

        // 整合性警告のあるレースは出走馬ごとまとめて除外するため、レース単位で行を保持する
        string? bufferedRaceId = null;
        // Holds every row of the current race until an entry from another race arrives. Only then
        // is it known whether any runner in the race raised a warning.
        var bufferedRows = new List<DatasetRow>();
        // Reasons from all runners of the buffered race are merged with bitwise OR. For example,
        // one runner lacking past data and another with a count mismatch mark the race with both
        // reasons, and the race is still counted once.
        var bufferedWarningReason = IntegrityWarningReason.None;

        await foreach (var horse in query.AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            var race = await data.Races.AsNoTracking().FirstOrDefaultAsync(r => r.Id == horse.RaceId, cancellationToken);
            if (race == null) continue;

            // レースが切り替わったら前のレースの行を出力（警告があればレースごと除外）
            if (bufferedRaceId != null && bufferedRaceId != horse.RaceId)
            {
                // A race with any merged reason is dropped entirely and only counted. Otherwise
                // its rows are released in horse-number order.
                if (bufferedWarningReason != IntegrityWarningReason.None)
                {
                    IntegrityWarnings.AddRace(bufferedWarningReason);
                    Log.Debug("過去走データの整合性警告によりレースをスキップ: RaceId={RaceId}, 馬数={HorseCount}",
                        bufferedRaceId, bufferedRows.Count);
                }
                else
                {
                    foreach (var bufferedRow in bufferedRows)
                    {
                        yield return bufferedRow;
                    }
                }

                // The buffer and the reason are cleared together, so reasons from one race never
                // carry over into the next.
                bufferedRows.Clear();
                bufferedWarningReason = IntegrityWarningReason.None;
            }

            // Set after the flush check, so the first entry of a new race triggers the flush of
            // the previous race before it joins the buffer.
            bufferedRaceId = horse.RaceId;

            if (currentRaceId != horse.RaceId)
            {
                currentRaceId = horse.RaceId;
                currentOdds = await data.WinPlaceOdds
                    .AsNoTracking()
                    .Where(o => o.RaceId == horse.RaceId && (o.DataKubun == "4" || o.DataKubun == "5"))
                    .OrderByDescending(o => o.DataKubun)
                    .FirstOrDefaultAsync(cancellationToken);
            }

            var row = new DatasetRow
            {
                RaceId = horse.RaceId,
                RaceDate = race.RaceDate
            };
            // The current race's value for this synthetic key is built directly from the entry's
            // abbreviated jockey name. The same key is also handled in the past-run loop, where it
            // produces one value for each past run.
            if (pastRaceConfig.SelectedColumnKeys.Contains("__jockeyNameForComparison"))
            {
                // 前走比較用に正規化した騎手名を馬データから直接作る
                row.Features["__jockeyNameForComparison"] = JockeyNameNormalizer.Normalize(horse.KisyuRyakusyo);
            }

            // 必須の識別列
            foreach (var key in RequiredIdentifierKeys)
            {
                row.Identifiers[key] = GetColumnValue(horse, race, currentOdds, key);
            }

            // オプションの識別列
            foreach (var key in columns.Identifiers)
            {
                if (!RequiredIdentifierKeys.Contains(key))
                {
                    row.Identifiers[key] = GetColumnValue(horse, race, currentOdds, key);
                }
            }

            // 分析用データ列
            foreach (var key in columns.AnalysisData)
            {
                row.Features[key] = GetColumnValue(horse, race, currentOdds, key);
            }

            // 過去走データ列を追加
            var (success, errorMessage, warningReason) = await ExtractPastRaceColumns(
                row, horse, race, pastRaceConfig, pastRaceExtractor, integrityChecker, data, cancellationToken);

            // A fatal integrity error stops the whole enumeration. Rows already yielded stay with
            // the caller, while the buffered rows of the current race are discarded.
            if (!success)
            {
                throw new InvalidOperationException(
                    $"過去走データの整合性エラーによりデータ生成を中断しました。\n\n" +
                    $"血統登録番号: {horse.KettoNum}\n" +
                    $"レースID: {horse.RaceId}\n" +
                    $"エラー: {errorMessage}\n\n" +
                    $"データの再セットアップを実行してください。");
            }

            // A warned runner's row is still built and buffered, but without past-run columns,
            // because the helper returns early. The merged reason later drops the whole race.
            bufferedWarningReason |= warningReason;

            // 目標変数
            if (target != null)
            {
                row.Target = GetTargetValue(horse, race, target);
            }

            // The target is set before buffering, so released rows are complete.
            bufferedRows.Add(row);
        }

        // 最後のレースの行を出力
        if (bufferedRaceId != null)
        {
            // Flushes the final race with the same rule used when the race changes, since no later
            // entry will trigger that flush.
            if (bufferedWarningReason != IntegrityWarningReason.None)
            {
                IntegrityWarnings.AddRace(bufferedWarningReason);
                Log.Debug("過去走データの整合性警告によりレースをスキップ: RaceId={RaceId}, 馬数={HorseCount}",
                    bufferedRaceId, bufferedRows.Count);
            }
            else
            {
                foreach (var bufferedRow in bufferedRows)
                {
                    yield return bufferedRow;
                }
            }
        }

        // The summary is logged only when enumeration runs to the end. A caller that stops early
        // or hits the fatal exception gets no warning log, but IntegrityWarnings still holds the
        // races counted so far.
        if (IntegrityWarningCount > 0)
        {
            Log.Warning("学習対象から {Count} レースを除外: 過去走データ不足 {Missing}、登録出走回数との不一致 {Mismatch}、理由未分類 {Unknown}（理由間の重複あり）",
                IntegrityWarningCount,
                IntegrityWarnings.MissingPastRaceCount,
                IntegrityWarnings.CountMismatchRaceCount,
                IntegrityWarnings.UnknownReasonRaceCount);
        }
    }

    /// <summary>
    /// 過去走データ列を行に追加し、整合性チェックの結果を返す
    /// </summary>
    private async Task<(bool Success, string? ErrorMessage, IntegrityWarningReason WarningReason)> ExtractPastRaceColumns(
        DatasetRow row,
        SE horse,
        RA race,
        PastRaceConfig pastRaceConfig,
        IPastRaceExtractor pastRaceExtractor,
        IDataIntegrityChecker integrityChecker,
        IAIKeibaReadOnlyData data,
        CancellationToken cancellationToken)
    {
        // The achievement record id is the race id followed by the blood registration number,
        // joined as one string.
        var ckId = horse.RaceId + horse.KettoNum;
        var ck = await data.HorseAchievements.AsNoTracking().FirstOrDefaultAsync(c => c.Id == ckId, cancellationToken);

        if (pastRaceConfig.SelectedColumnKeys.Contains("TorokuRaceCount"))
        {
            // A missing achievement record yields 0 here, while the integrity check below receives
            // null for the same case.
            row.Features["TorokuRaceCount"] = ck?.TorokuRaceCount ?? 0;
        }

        // Returns up to PastRaceCount past runs for the horse relative to this race's date. List
        // index i-1 maps to past run number i.
        var pastRaces = await pastRaceExtractor.GetPastRacesAsync(
            horse.KettoNum,
            race.RaceDate,
            pastRaceConfig.PastRaceCount,
            cancellationToken);

        // 過去走データの整合性チェック
        var actualPastRaceCount = pastRaces.Count;
        var integrityResult = await integrityChecker.ValidatePastRaceIntegrity(
            horse.KettoNum,
            pastRaceConfig.PastRaceCount,
            actualPastRaceCount,
            ck?.TorokuRaceCount);

        // Only a result that is both unsuccessful and fatal aborts. A non-fatal failure with no
        // warning message falls through and fills the columns normally.
        if (!integrityResult.IsSuccess && integrityResult.IsFatal)
        {
            Log.Error("過去走データの致命的エラー: KettoNum={KettoNum}, RaceId={RaceId}, Error={ErrorMessage}", 
                horse.KettoNum, horse.RaceId, integrityResult.ErrorMessage);
            return (false, integrityResult.ErrorMessage, IntegrityWarningReason.None);
        }

        if (integrityResult.WarningMessage != null)
        {
            Log.Debug("過去走データの警告: {WarningMessage}", integrityResult.WarningMessage);
            // A warning that reports None is mapped to Unknown. Returning None would make the
            // caller treat the race as clean and keep it.
            var reason = integrityResult.WarningReason == IntegrityWarningReason.None
                ? IntegrityWarningReason.Unknown
                : integrityResult.WarningReason;
            return (true, null, reason);
        }

        // Produces PastRaceCount groups of columns. With a count of 0 the loop does nothing and
        // only TorokuRaceCount can have been added.
        for (int i = 1; i <= pastRaceConfig.PastRaceCount; i++)
        {
            var pastData = i <= pastRaces.Count ? pastRaces[i - 1] : null;

            // Existsフラグを常に追加（0 or 1）- 0件でも「過去走が存在しない」情報
            var existsKey = PastRaceColumnKeys.GetPastNKey("exists", i);
            // Example: with PastRaceCount 3 and two past runs found, the exists flags for runs 1
            // and 2 are 1 and the flag for run 3 is 0.
            row.Features[existsKey] = pastData != null ? 1 : 0;

            // 過去走のレースID（存在しない前走は null のまま）
            var pastRaceId = pastData?.Race?.Id;
            // PastRaceIds is created only when at least one past run has an id, so it stays null
            // for horses without past runs.
            if (!string.IsNullOrEmpty(pastRaceId))
            {
                (row.PastRaceIds ??= new Dictionary<int, string>())[i] = pastRaceId;
            }

            // 選択された列を追加
            foreach (var columnKey in pastRaceConfig.SelectedColumnKeys)
            {
                // TorokuRaceCountは過去走番号に依存しないので除外
                if (columnKey == "TorokuRaceCount") continue;

                // The key combines the column name and the past run number through
                // PastRaceColumnKeys, so each past run gets its own column.
                var pastKey = PastRaceColumnKeys.GetPastNKey(columnKey, i);
                var value = pastData != null
                    ? pastRaceExtractor.GetPastRaceColumnValue(pastData, columnKey)
                    : null;
                // A past run that does not exist still writes its keys with null, so rows built
                // with the same config carry the same past-run feature keys.
                row.Features[pastKey] = value;
            }
        }

        return (true, null, IntegrityWarningReason.None);
    }

    /// <summary>
    /// 過去走データ付きスキーマを作成
    /// </summary>
    public DatasetSchema CreateSchemaWithPastRace(
        ColumnConfig columns, 
        TargetConfig target, 
        Dictionary<string, TransformationConfig> transformations,
        PastRaceConfig pastRaceConfig)
    {
        // The base columns come first, then the optional TorokuRaceCount, then for each past run
        // its exists flag followed by the selected columns. This matches the order in which
        // ExtractPastRaceColumns writes past-run features.
        var schema = CreateSchema(columns, target, transformations);

        if (pastRaceConfig == null || !pastRaceConfig.Enabled)
        {
            return schema;
        }

        // 登録回数列を追加（PastRaceCountに依存しない固定列）
        if (pastRaceConfig.SelectedColumnKeys.Contains("TorokuRaceCount"))
        {
            // Past run number 0 marks the fixed column. Its name comes from the definition's
            // display name rather than the numbered form.
            var torokuRaceCountCol = CreatePastRaceColumnDefinition("TorokuRaceCount", 0);
            schema.FeatureColumns.Add(torokuRaceCountCol);
        }

        // 過去走データ列を追加
        for (int i = 1; i <= pastRaceConfig.PastRaceCount; i++)
        {
            // Existsフラグ列を追加（常に存在）
            var existsCol = CreatePastRaceColumnDefinition("exists", i);
            schema.FeatureColumns.Add(existsCol);

            // 選択された列を追加
            foreach (var columnKey in pastRaceConfig.SelectedColumnKeys)
            {
                if (columnKey == "TorokuRaceCount") continue;

                var col = CreatePastRaceColumnDefinition(columnKey, i);
                schema.FeatureColumns.Add(col);
            }
        }

        return schema;
    }

    /// <summary>
    /// 過去走列の定義を作成
    /// </summary>
    private static ColumnDefinition CreatePastRaceColumnDefinition(string columnKey, int pastNumber)
    {
        // For a key with no definition, the column falls back to numeric ratio scale. With past
        // run number 0 the raw key is used as its name.
        if (!PastRaceColumnKeys.Definitions.TryGetValue(columnKey, out var def))
        {
            return new ColumnDefinition
            {
                Name = pastNumber > 0 ? PastRaceColumnKeys.GetPastNDisplayName(columnKey, pastNumber) : columnKey,
                DataType = "numeric",
                Scale = ScaleType.Ratio
            };
        }

        var displayName = pastNumber > 0 
            ? PastRaceColumnKeys.GetPastNDisplayName(columnKey, pastNumber) 
            : def.DisplayName;

        // Only a nominal-scale definition becomes categorical. Ordinal and ratio definitions stay
        // numeric.
        var isCategorical = def.Scale == ScaleType.Nominal;

        return new ColumnDefinition
        {
            Name = displayName,
            DataType = isCategorical ? "categorical" : "numeric",
            IsCategorical = isCategorical,
            Scale = def.Scale
        };
    }

    private IQueryable<SE> BuildFilteredQuery(IAIKeibaReadOnlyData data, FilterConfig filter)
    {
        // raceIds stays an IQueryable, so EF Core turns the Contains below into a subquery. The
        // race filter runs in the database instead of loading ids into memory.
        var raceIds = RaceFilterCriteria
            .Apply(ConfirmedRaceCriteria.Races(data), filter)
            .Select(ra => ra.Id);

        return ConfirmedRaceCriteria.RaceHorses(data)
            .Where(se => raceIds.Contains(se.RaceId));
    }

    private static object? GetColumnValue(SE horse, RA race, O1? o1, string key)
    {
        // A key missing from the feature catalog yields null instead of throwing, so unknown
        // config keys produce empty columns.
        if (!FeatureCatalog.Definitions.TryGetValue(key, out var spec))
        {
            return null;
        }

        // The train context carries the entry, the race and the possibly null odds. Each catalog
        // spec decides how to read them.
        return spec.ExtractTrain(new TrainFeatureContext(horse, race, o1));
    }

    private object? GetTargetValue(SE horse, RA race, TargetConfig target)
    {
        // Binary targets compare KakuteiJyuni against 3 or 1. For Time, a stored value of 1234
        // becomes 123.4. Any other target type yields null.
        return target.Type switch
        {
            TargetType.Ranking => horse.KakuteiJyuni,
            TargetType.Top3Binary => horse.KakuteiJyuni <= 3 ? 1 : 0,
            TargetType.WinnerBinary => horse.KakuteiJyuni == 1 ? 1 : 0,
            TargetType.Time => horse.Time / 10.0, // 秒単位
            _ => null
        };
    }

    private ColumnDefinition CreateColumnDefinition(string key, Dictionary<string, TransformationConfig> transformations)
    {
        // The name comes from ColumnKeys, while the type and scale below are chosen by the raw
        // key.
        var displayName = ColumnKeys.GetDisplayName(key);
        
        var def = new ColumnDefinition
        {
            Name = displayName
        };

        // キーに基づいて型とスケールを判定
        switch (key)
        {
            // 文字列型の識別子
            case "RaceId":
            case "KettoNum":
            case "Bamei":
                def.DataType = "string";
                def.Scale = ScaleType.Nominal;
                break;
            
            // 名義尺度のカテゴリ（数値コード）
            case "SexCd":
            case "JyoCd":
            case "KeiroCd":
            case "TozaiCd":
            case "Blinker":
            case "TrackCd":
            case "GradeCd":
            case "TenkoCd":
            case "KisyuCode":
            case "MinaraiCd":
            case "ChokyosiCode":
            case "BanusiCode":
            case "SibaBabaCd":
            case "DirtBabaCd":
                def.DataType = "categorical";
                def.IsCategorical = true;
                def.Scale = ScaleType.Nominal;
                break;
            
            // 順序尺度（整数値）
            case "Umaban":
            case "Barei":
            case "Ninki":
            case "Wakuban":
            case "ActualRank":
                def.DataType = "numeric";
                def.Scale = ScaleType.Ordinal;
                break;
            
            // 比例尺度（実数値）
            case "FinalOdds":
            case "FinalPlaceOddsMin":
            case "FinalPlaceOddsMax":
                def.DataType = "numeric";
                def.Scale = ScaleType.Ratio;
                break;
            
            // Unlisted keys get the same numeric ratio definition as the odds keys.
            default:
                def.DataType = "numeric";
                def.Scale = ScaleType.Ratio;
                break;
        }

        // A transformation is attached only when one is configured under exactly this key.
        // Otherwise Transformation keeps its default.
        if (transformations.TryGetValue(key, out var trans))
        {
            def.Transformation = trans.Type;
        }

        return def;
    }

    private ColumnDefinition CreateTargetColumnDefinition(TargetConfig target)
    {
        // Each target type has a fixed column name. The binary targets are numeric but
        // nominal-scale, and an unknown type falls back to a numeric ratio column named "target".
        return target.Type switch
        {
            TargetType.Ranking => new ColumnDefinition { Name = "着順", DataType = "numeric", Scale = ScaleType.Ordinal },
            TargetType.Top3Binary => new ColumnDefinition { Name = "3着以内", DataType = "numeric", Scale = ScaleType.Nominal },
            TargetType.WinnerBinary => new ColumnDefinition { Name = "勝ち馬", DataType = "numeric", Scale = ScaleType.Nominal },
            TargetType.Time => new ColumnDefinition { Name = "走破タイム", DataType = "numeric", Scale = ScaleType.Ratio },
            _ => new ColumnDefinition { Name = "target", DataType = "numeric", Scale = ScaleType.Ratio }
        };
    }
}
