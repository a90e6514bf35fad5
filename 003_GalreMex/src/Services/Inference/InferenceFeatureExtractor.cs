/*
 * Builds per-horse feature dictionaries for one race at inference time.
 * ExtractFeaturesForRaceAsync first filters runners using same-day changes. It then preloads past
 * races and CK records per runner through a DI scope, loads the imported-feature lookup and
 * resolves comparison jockey names when a derived spec needs them. ExtractFeaturesForHorse fills
 * each horse's values from past race data, CK, the imported lookup or FeatureCatalog, and records
 * missing columns. Shift-derived features are then computed over all horse results, row-local
 * first and race-scoped second.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.DatasetGeneration.DataExtraction;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.WeeklyPrediction.Models;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;
using Serilog;

namespace GalreMex.Services.Inference;

public class InferenceFeatureExtractor : IInferenceFeatureExtractor
{
    /// <summary>
    /// Optional. When null (second constructor), no past race or CK data is loaded, so past{N}_
    /// values other than exists come out null and TorokuRaceCount is null. Changed jockeys also
    /// skip the master lookup.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// When null, LoadImportedFeatureLookupAsync returns ImportedFeatureLookup.Empty, so imported
    /// features are read from an empty lookup.
    /// </summary>
    private readonly IImportedFeatureStore? _importedFeatureStore;

    public InferenceFeatureExtractor(IServiceProvider serviceProvider, IImportedFeatureStore? importedFeatureStore = null)
    {
        _serviceProvider = serviceProvider;
        _importedFeatureStore = importedFeatureStore;
    }

    /// <summary>
    /// Without a service provider, only catalog columns, imported features, jockey names from SE or
    /// change records, and derived features can get values.
    /// </summary>
    public InferenceFeatureExtractor(IImportedFeatureStore? importedFeatureStore = null)
    {
        _serviceProvider = null;
        _importedFeatureStore = importedFeatureStore;
    }

    /// <summary>
    /// 指定レースの全出走馬について特徴量を抽出
    /// </summary>
    /// <param name="race">レース情報</param>
    /// <param name="horses">出走馬一覧</param>
    /// <param name="horseWeight">馬体重情報</param>
    /// <param name="featureColumns">特徴量カラム名</param>
    /// <param name="raceChanges">当日の騎手変更・競走除外</param>
    /// <param name="derivedFeatures">Shift派生特徴量の定義（null なら派生特徴量を注入しない）</param>
    /// <param name="importedFeatures">取込派生特徴量の定義（null/空なら注入しない）</param>
    /// <param name="importedLookup">取込データの事前ロード済みルックアップ（null なら内部でロード）</param>
    public async Task<RaceExtractionResult> ExtractFeaturesForRaceAsync(
        RA race,
        IReadOnlyList<SE> horses,
        WH horseWeight,
        IReadOnlyList<string> featureColumns,
        RaceChanges? raceChanges = null,
        FeatureSpecSet? derivedFeatures = null,
        ImportedFeatureSet? importedFeatures = null,
        ImportedFeatureLookup? importedLookup = null)
    {
        var result = new RaceExtractionResult { RaceId = race.Id };

        Log.Debug(
            "[InferenceFeatureExtractor] レース {RaceId}: SE登録馬数={Count}, 変更情報あり={HasChanges}",
            race.Id, horses.Count, raceChanges?.HasChanges ?? false);

        var derivedSpecs = derivedFeatures?.Specs;
        // Shift-derived IDs are removed from the extracted columns because InjectDerivedFeatures
        // writes them after all horses are extracted.
        var derivedIds = (derivedSpecs is { Count: > 0 }) ? new HashSet<string>(derivedSpecs.Select(s => s.Id)) : [];

        // 取込派生特徴量の定義
        var importedDefinitions = importedFeatures?.Definitions is { Count: > 0 } importedFeatureDefinitions
            ? importedFeatureDefinitions
            : [];
        // Imported IDs are excluded too, since ExtractFeaturesForHorse writes them from the lookup
        // after its column loop. Example: columns [a, d1, i1], derived d1, imported i1 →
        // baseColumns [a].
        var excludedIds = importedDefinitions.Count > 0
            ? new HashSet<string>(derivedIds.Concat(importedDefinitions.Select(d => d.Id)))
            : derivedIds;
        var baseColumns = excludedIds.Count > 0
            ? featureColumns.Where(c => !excludedIds.Contains(c)).ToList()
            : featureColumns.ToList();

        // 派生特徴量が参照する列を特徴量結果へ補う。
        var derivedSourceColumns = DerivedFeatureSourceColumns.Collect(derivedFeatures);
        // Jockey names are resolved only when a derived spec reads "__jockeyNameForComparison".
        // Otherwise the map stays null and every horse gets null for that column.
        var jockeyComparisonNames = derivedSourceColumns.Contains("__jockeyNameForComparison")
            ? await ResolveJockeyComparisonNamesAsync(horses, raceChanges).ConfigureAwait(false)
            : null;
        // These are source columns that derived specs read but that were not requested. They are
        // extracted and stored, but a missing value here is not added to MissingColumns.
        var extraSourceColumns = new HashSet<string>(derivedSourceColumns.Where(c => !baseColumns.Contains(c)));
        var mergedColumns = extraSourceColumns.Count > 0 ? baseColumns.Concat(extraSourceColumns).ToList() : baseColumns;

        // 取込派生特徴量が past{N}_* を参照するときは全レースのデータが必要になる。
        var pastSeriesRequirements = ImportedFeaturePastSeriesRequirements.Collect(derivedFeatures, importedFeatures);

        // A caller-supplied lookup wins. Otherwise one is loaded for this race only, or for all
        // races when past-series requirements need data from earlier races. With no imported
        // definitions, no load happens at all.
        var effectiveImportedLookup = importedDefinitions.Count > 0
            ? importedLookup ?? await LoadImportedFeatureLookupAsync(
                importedDefinitions,
                race.Id,
                ImportedFeaturePastSeriesRequirements.RequiresFullLookupLoad(pastSeriesRequirements, importedDefinitions)).ConfigureAwait(false)
            : ImportedFeatureLookup.Empty;

        // 特徴量リストからPastRaceDataやck_レースデータ等を使用する特徴量を分析
        var pastRaceColumns = AnalyzePastRaceColumns(mergedColumns);
        // TorokuRaceCount also forces the preload because its value comes from the CK record
        // loaded alongside past races. If it is the only trigger, pastRaceColumns is empty and the
        // loader fetches one past race per horse.
        var hasPastRaceColumns = pastRaceColumns.Count > 0 || mergedColumns.Contains("TorokuRaceCount");
        Dictionary<string, IReadOnlyList<PastRaceData>>? pastRaceCache = null;
        Dictionary<string, CK?>? ckCache = null;

        // Only runners are loaded, so scratched or excluded horses cause no database queries.
        if (hasPastRaceColumns && _serviceProvider != null)
        {
            var validHorses = horses.Where(h => IsRunner(h, raceChanges)).ToList();
            (pastRaceCache, ckCache) = await LoadPastRaceDataForHorsesAsync(race, validHorses, pastRaceColumns).ConfigureAwait(false);
        }

        // Final field size after same-day changes; every horse's ServeFeatureContext receives the
        // same count.
        var runnerCount = horses.Count(h => IsRunner(h, raceChanges));

        // Non-runners get no entry in HorseResults, so race-scoped derived features see runners
        // only.
        foreach (var horse in horses)
        {
            if (!IsRunner(horse, raceChanges))
            {
                LogSkippedHorse(horse, raceChanges);
                continue;
            }

            // キャッシュから過去データを取得
            IReadOnlyList<PastRaceData>? pastRaces = null;
            CK? ck = null;
            if (hasPastRaceColumns && pastRaceCache != null)
            {
                pastRaceCache.TryGetValue(horse.KettoNum, out pastRaces);
            }

            if (hasPastRaceColumns && ckCache != null)
            {
                ckCache.TryGetValue(horse.KettoNum, out ck);
            }
            // The jockey map is keyed by Umaban. When the map is null, the conditional access
            // yields null for every horse.
            var horseResult = ExtractFeaturesForHorse(
                race, horse, horseWeight, mergedColumns, raceChanges,
                pastRaces, ck, extraSourceColumns,
                importedDefinitions, effectiveImportedLookup, pastSeriesRequirements, runnerCount,
                jockeyComparisonNames?.GetValueOrDefault(horse.Umaban));
            result.HorseResults.Add(horseResult);
        }

        // Shift系派生特徴量を後注入
        if (derivedSpecs is { Count: > 0 })
        {
            // This runs after the loop because race-scoped specs work over the full list of horse
            // results.
            InjectDerivedFeatures(derivedSpecs, result.HorseResults);
        }

        Log.Debug(
            "[InferenceFeatureExtractor] レース {RaceId}: 処理対象馬数={Count}",
            race.Id, result.HorseResults.Count);

        if (!result.IsComplete)
        {
            Log.Debug(
                "[InferenceFeatureExtractor] レース {RaceId} に欠損データあり: {Count}頭",
                race.Id, result.IncompleteHorses.Count);
        }

        return result;
    }

    /// <summary>
    /// Shift系派生特徴量を推論時に計算し、各馬の特徴量結果へ注入する。
    /// ベース特徴量辞書（Features）を直接読み書きするアダプタ行を使い、
    /// 計算は <see cref="DerivedFeatureComputer"/> に委ねる。
    /// </summary>
    private static void InjectDerivedFeatures(IReadOnlyList<DerivedFeatureSpec> specs, List<FeatureExtractionResult> horseResults)
    {
        // Every row-local spec is computed for every row before ComputeRaceScoped runs over the
        // whole list, so row-local values are in place first.
        var rows = horseResults.Select(h => (IDerivedFeatureRow)new FeatureExtractionResultAdapter(h)).ToList();

        foreach (var row in rows)
        {
            foreach (var spec in specs)
            {
                DerivedFeatureComputer.ComputeRowLocal(spec, row);
            }
        }

        DerivedFeatureComputer.ComputeRaceScoped(specs, rows);
    }

    /// <summary>
    /// 特徴量カラム名から過去レースデータが必要なカラムを分析
    /// </summary>
    /// <returns>インデックス→カラム名リストのマッピング</returns>
    private Dictionary<int, List<string>> AnalyzePastRaceColumns(IReadOnlyList<string> featureColumns)
    {
        var result = new Dictionary<int, List<string>>();

        foreach (var column in featureColumns)
        {
            // Example: "past3_time" gives index 3 and key "time", and "past10_a_b" gives 10 and
            // "a_b" because group 2 takes the rest of the name. Columns that do not match are
            // ignored.
            var match = PastRaceColumnPattern.Match(column);
            if (match.Success)
            {
                var index = int.Parse(match.Groups[1].Value);
                var baseKey = match.Groups[2].Value;

                if (!result.ContainsKey(index))
                {
                    result[index] = [];
                }

                // A base key requested twice for the same index is appended twice; callers only
                // use the dictionary keys.
                result[index].Add(baseKey);
            }
        }

        return result;
    }

    /// <summary>
    /// 各出走馬の過去レースデータを事前にDBから取得し、IReadOnlyListキャッシュを返す
    /// インデックスは先頭からの取得件数（maxPastRaceCount 件）
    /// </summary>
    private async Task<(Dictionary<string, IReadOnlyList<PastRaceData>> PastRaceCache, Dictionary<string, CK?> CkCache)> LoadPastRaceDataForHorsesAsync(
        RA race,
        List<SE> validHorses,
        Dictionary<int, List<string>> pastRaceColumns)
    {
        var pastRaceCache = new Dictionary<string, IReadOnlyList<PastRaceData>>();
        var ckCache = new Dictionary<string, CK?>();

        if (validHorses.Count == 0)
            return (pastRaceCache, ckCache);

        // The highest N among past columns sets how many races are fetched per horse. Example:
        // past1_x and past5_y → 5.
        var maxPastRaceCount = pastRaceColumns.Keys.DefaultIfEmpty(0).Max();
        if (maxPastRaceCount == 0)
        {
            // A count of 0 means only TorokuRaceCount triggered the load; at least one past race
            // is still requested.
            maxPastRaceCount = 1;
        }

        // The caller guarantees a non-null provider. One scope serves every horse in the race.
        using var scope = _serviceProvider!.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();
        var pastRaceExtractor = scope.ServiceProvider.GetRequiredService<IPastRaceExtractor>();

        // 各馬の過去レースを個別に取得
        foreach (var horse in validHorses)
        {
            // Queries run sequentially, two per runner: one for past races and one for the CK
            // record.
            var pastRaces = await pastRaceExtractor.GetPastRacesAsync(
                horse.KettoNum, race.RaceDate, maxPastRaceCount).ConfigureAwait(false);
            pastRaceCache[horse.KettoNum] = pastRaces;

            // The CK key is the race ID followed by KettoNum. When no row exists, null is cached,
            // and TorokuRaceCount then becomes null without being counted as missing.
            var ckId = race.Id + horse.KettoNum;
            var ck = await data.HorseAchievements
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == ckId)
                .ConfigureAwait(false);
            ckCache[horse.KettoNum] = ck;
        }

        return (pastRaceCache, ckCache);
    }

    /// <summary>
    /// 出走取消または競走除外に該当するか
    /// </summary>
    private static bool IsHorseExcluded(SE horse) => horse.Abnormal.IsNonStarter();

    /// <summary>
    /// 当日の変更を反映した最終出走頭数の馬か（馬番あり・非取消・非除外）
    /// </summary>
    private static bool IsRunner(SE horse, RaceChanges? raceChanges)
    {
        // Umaban <= 0 marks a record with no post number, which is never a runner.
        if (horse.Umaban <= 0)
            return false;

        // Comparing with == true treats a null raceChanges as "not scratched".
        if (raceChanges?.ScratchedHorses.Contains(horse.Umaban) == true)
            return false;

        return !IsHorseExcluded(horse);
    }

    /// <summary>
    /// スキップ理由をログに記録
    /// </summary>
    private static void LogSkippedHorse(SE horse, RaceChanges? raceChanges)
    {
        // Checks run in the same order as IsRunner, so the logged reason matches the first failing
        // condition.
        if (horse.Umaban <= 0)
        {
            Log.Debug(
                "[InferenceFeatureExtractor] 馬番なしレコードをスキップ（Umaban={Umaban}）",
                horse.Umaban);
            return;
        }

        if (raceChanges?.ScratchedHorses.Contains(horse.Umaban) == true)
        {
            Log.Debug(
                "[InferenceFeatureExtractor] 馬番 {Umaban} をスキップ（当日の出走取消・競走除外）",
                horse.Umaban);
            return;
        }

        Log.Debug(
            "[InferenceFeatureExtractor] 馬番 {Umaban} をスキップ（異常区分: {AbnormalCode}, IjyoCd: {IjyoCd}）",
            horse.Umaban,
            horse.Abnormal,
            horse.IjyoCd ?? "null");
    }

    /// <summary>
    /// 単一馬の特徴量を抽出
    /// </summary>
    /// <param name="race">レース情報</param>
    /// <param name="horse">馬情報</param>
    /// <param name="horseWeight">馬体重情報（null可）</param>
    /// <param name="featureColumns">特徴量カラム名</param>
    /// <param name="raceChanges">当日の騎手変更・競走除外</param>
    /// <param name="pastRaces">過去レースデータ（null可）</param>
    /// <param name="ck">ck_レースデータ（TorokuRaceCount用、null可）</param>
    /// <param name="extraSourceColumns">
    /// 派生特徴量が参照する追加列（値は保存するが欠損判定には含めない）。
    /// </param>
    /// <param name="importedDefinitions">取込派生特徴量の定義</param>
    /// <param name="importedLookup">取込データのルックアップ</param>
    /// <param name="pastSeriesRequirements">取込派生特徴量が必要とする past{N}_* のベース列</param>
    /// <param name="jockeyComparisonName">当日変更を反映した比較用の騎手名</param>
    private FeatureExtractionResult ExtractFeaturesForHorse(
        RA race,
        SE horse,
        WH horseWeight,
        IReadOnlyList<string> featureColumns,
        RaceChanges? raceChanges = null,
        IReadOnlyList<PastRaceData>? pastRaces = null,
        CK? ck = null,
        IReadOnlySet<string>? extraSourceColumns = null,
        IReadOnlyList<ImportedFeatureDefinition>? importedDefinitions = null,
        ImportedFeatureLookup? importedLookup = null,
        IReadOnlyDictionary<string, int>? pastSeriesRequirements = null,
        int? runnerCount = null,
        string? jockeyComparisonName = null)
    {
        var result = new FeatureExtractionResult { Umaban = horse.Umaban };
        // Catalog extractors read horse, race, weight, changes and field size from this context.
        var extractionContext = new ServeFeatureContext(horse, race, horseWeight, raceChanges, runnerCount);

        foreach (var column in featureColumns)
        {
            object? value;
            var pastRaceMatch = PastRaceColumnPattern.Match(column);

            if (pastRaceMatch.Success)
            {
                // past{N}_ カラムは PastRaceData のみで完結（SE / WH は参照しない）
                var n = int.Parse(pastRaceMatch.Groups[1].Value);
                var baseKey = pastRaceMatch.Groups[2].Value;

                // When the base key names an imported feature that needs a past series, the value
                // comes from the lookup keyed by the N-th past race's ID instead of from
                // PastRaceData.
                if (pastSeriesRequirements is not null
                    && pastSeriesRequirements.ContainsKey(baseKey))
                {
                    // 取込派生特徴量を過去レースのレースIDで引く
                    value = GetImportedPastRaceValue(
                        pastRaces,
                        n,
                        baseKey,
                        horse.KettoNum,
                        importedDefinitions,
                        importedLookup);
                }
                else
                {
                    value = GetPastRaceColumnValue(pastRaces, n, baseKey);
                }
            }
            else if (column == "TorokuRaceCount")
            {
                // ck_レースデータ（通算出走回数）
                value = ck?.TorokuRaceCount;
            }
            else if (column == "__jockeyNameForComparison")
            {
                value = jockeyComparisonName;
            }
            else
            {
                // その他の列は特徴量カタログから取得
                value = GetColumnValue(extractionContext, column);
            }

            var missing = IsValueMissing(column, value);
            var extraSource = extraSourceColumns != null && extraSourceColumns.Contains(column);
            // Extra source columns keep null values but stay out of MissingColumns, so helper
            // columns never flag the horse.
            if (missing && !extraSource)
            {
                result.MissingColumns.Add(column);
            }

            // A non-null value that the catalog spec judges missing is stored as null.
            result.Features[column] = missing ? null : value;
        }

        // 取込派生特徴量を当該レース・当該馬の値で設定する。
        if (importedDefinitions is { Count: > 0 })
        {
            // Imported features are written last, keyed by definition ID and looked up with the
            // current race ID and this horse's KettoNum.
            var lookup = importedLookup ?? ImportedFeatureLookup.Empty;
            foreach (var definition in importedDefinitions)
            {
                result.Features[definition.Id] = lookup.GetValue(definition, race.Id, horse.KettoNum);
            }
        }

        return result;
    }

    /// <summary>
    /// 取込派生特徴量のルックアップをロードする。
    /// </summary>
    /// <param name="definitions">取込派生特徴量の定義</param>
    /// <param name="raceId">対象レースID</param>
    /// <param name="loadFullRange">true なら対象レースに限らず全レースをロードする</param>
    private async Task<ImportedFeatureLookup> LoadImportedFeatureLookupAsync(
        IReadOnlyList<ImportedFeatureDefinition> definitions,
        string raceId,
        bool loadFullRange = false)
    {
        if (_importedFeatureStore is null)
        {
            return ImportedFeatureLookup.Empty;
        }

        // A null race ID list asks the store for every race; otherwise only this race is loaded.
        var raceIds = loadFullRange ? null : new[] { raceId };
        return await _importedFeatureStore.LoadLookupAsync(definitions, raceIds).ConfigureAwait(false);
    }

    /// <summary>
    /// 当日変更を反映した比較用騎手名の解決用マップ。
    /// 騎手変更があれば騎手マスタの略称に解決し、未登録なら変更情報の騎手名（4文字以内のみ）、
    /// 空コードは null。キーは馬番。
    /// </summary>
    private async Task<IReadOnlyDictionary<int, string?>> ResolveJockeyComparisonNamesAsync(
        IReadOnlyList<SE> horses,
        RaceChanges? raceChanges)
    {
        var changesByHorse = raceChanges?.JockeyChanges;
        // Distinct jockey codes from same-day changes, dropping blank codes and "00000", which are
        // treated as empty. These codes feed a single master query.
        var changedCodes = horses
            .Select(h => changesByHorse != null
                && changesByHorse.TryGetValue(h.Umaban, out var ch) ? ch.KishuCd : null)
            .Where(code => !string.IsNullOrWhiteSpace(code) && code != "00000")
            .Distinct()
            .ToList();

        var masterNameById = new Dictionary<string, string?>(StringComparer.Ordinal);
        // One query covers all changed codes. With no provider or no codes, every changed horse
        // falls through to the change record's name.
        if (_serviceProvider is not null && changedCodes.Count > 0)
        {
            using var scope = _serviceProvider.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();
            var masters = await data.JockeyMasters
                .AsNoTracking()
                .Where(j => changedCodes.Contains(j.Id))
                .Select(j => new { j.Id, j.KishuNameRyaku })
                .ToListAsync()
                .ConfigureAwait(false);

            foreach (var master in masters)
            {
                // Master names go through the same normalizer as SE names so the comparison values
                // match in form.
                masterNameById[master.Id] = JockeyNameNormalizer.Normalize(master.KishuNameRyaku);
            }
        }

        var result = new Dictionary<int, string?>();
        foreach (var horse in horses)
        {
            // Horses without a change keep their normalized name from the SE record.
            if (changesByHorse is null || !changesByHorse.TryGetValue(horse.Umaban, out var change))
            {
                result[horse.Umaban] = JockeyNameNormalizer.Normalize(horse.KisyuRyakusyo);
                continue;
            }

            // An empty change code maps to null rather than to the SE jockey.
            if (string.IsNullOrWhiteSpace(change.KishuCd) || change.KishuCd == "00000")
            {
                result[horse.Umaban] = null;
                continue;
            }

            if (masterNameById.TryGetValue(change.KishuCd, out var masterName))
            {
                result[horse.Umaban] = masterName;
                continue;
            }

            var fallback = JockeyNameNormalizer.Normalize(change.KishuName);
            // The fallback is kept only up to four characters. Example: "ABCD" is kept, "ABCDE"
            // becomes null.
            result[horse.Umaban] = fallback is { Length: <= 4 } ? fallback : null;
        }

        return result;
    }

    /// <summary>
    /// 取込派生特徴量が past{N}_* を軸とするとき、N 走前のレースIDで取込データを引く。
    /// </summary>
    private static object? GetImportedPastRaceValue(
        IReadOnlyList<PastRaceData>? pastRaces,
        int n,
        string baseKey,
        string kettoNum,
        IReadOnlyList<ImportedFeatureDefinition>? importedDefinitions,
        ImportedFeatureLookup? lookup)
    {
        // N is 1-based, so past1 reads pastRaces[0]. When N exceeds the races fetched, the result
        // is null.
        if (pastRaces is null || n > pastRaces.Count || lookup is null)
        {
            return null;
        }

        // The base key must equal an imported definition ID; otherwise the value is null.
        var definition = importedDefinitions?.FirstOrDefault(d => d.Id == baseKey);
        if (definition is null)
        {
            return null;
        }

        // A past race with no Race or an empty ID yields null instead of a lookup call.
        var resourceRaceId = pastRaces[n - 1].Race?.Id;
        return string.IsNullOrEmpty(resourceRaceId)
            ? null
            : lookup.GetValue(definition, resourceRaceId, kettoNum);
    }

    /// <summary>
    /// past{N}_{BaseKey}形式のカラムから値を取得（PastRaceData のみ。SE / WH は読まない）。
    /// </summary>
    private object? GetPastRaceColumnValue(IReadOnlyList<PastRaceData>? pastRaces, int n, string baseKey)
    {
        if (baseKey == "exists")
        {
            // exists works even without a provider. Example: with 2 past races, past2_exists = 1
            // and past3_exists = 0.
            return pastRaces != null && n <= pastRaces.Count ? 1 : 0;
        }

        if (_serviceProvider == null || pastRaces == null || n > pastRaces.Count)
        {
            return null;
        }

        var pastRace = pastRaces[n - 1];
        // A new scope is created for every past column of every horse to resolve the extractor.
        using var scope = _serviceProvider.CreateScope();
        var extractor = scope.ServiceProvider.GetRequiredService<IPastRaceExtractor>();
        return extractor.GetPastRaceColumnValue(pastRace, baseKey);
    }

    /// <summary>
    /// 値が欠損しているか判定
    /// </summary>
    private bool IsValueMissing(string columnName, object? value)
    {
        // past、TorokuRaceCount は欠損チェック対象外
        if (PastRaceColumnPattern.IsMatch(columnName) || columnName == "TorokuRaceCount")
        {
            // Past and TorokuRaceCount columns never count as missing, so a horse with no history
            // is not flagged for them.
            return false;
        }

        if (FeatureCatalog.Definitions.TryGetValue(columnName, out var spec))
        {
            // Catalog columns use their own missing rule, which may treat non-null values as
            // missing.
            return spec.IsMissing(value);
        }

        // 未知カラム: 値が null なら欠損扱い
        return value == null;
    }

    /// <summary>
    /// 特徴量カタログ（<see cref="FeatureCatalog"/>）のサーブ抽出で列の値を取得する。
    /// カタログにない列は null。
    /// </summary>
    private static object? GetColumnValue(in ServeFeatureContext context, string columnName)
    {
        // Columns absent from the catalog yield null, which IsValueMissing then reports as missing
        // unless the column is an extra source.
        return FeatureCatalog.Definitions.TryGetValue(columnName, out var spec)
            ? spec.ExtractServe(context)
            : null;
    }

    /// <summary>
    /// past{N}_形式のカラム名にマッチする正規表現
    /// </summary>
    private static readonly Regex PastRaceColumnPattern = new(@"^past(\d+)_(.+)$", RegexOptions.Compiled);
}
