/*
 * Builds the wizard Step 3 sample table in two stages. BuildSampleTableColumns creates the schema
 * from the used columns and records which columns need real extracted values. UpdateSampleData
 * then either fills the table with dummy data synchronously, or, for horse-level data, starts
 * RecomputeServeSampleAsync. That method picks a sample race, loads its horses, odds and weights
 * off the UI thread, extracts features and writes real values. Results, the busy flag and the
 * running task are passed out only through the injected delegates. A call made while a computation
 * is running is deferred and replayed once after it ends.
 */
using System.Collections.ObjectModel;
using System.Data;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.Inference;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard.Components;

/// <summary>
/// ウィザードStep3 のサンプルデータ作成（「基になるレースからデータを作成」）を担当する、非 UI のコーディネータ。
/// ViewModel のプロパティ / UI には直接触れず、コンストラクタ注入した Action・Func 経由で結果やフラグを渡す。
/// </summary>
public sealed class Step3SampleDataCoordinator
{
    private readonly ModelConfig _config;
    private readonly ISampleDataService _sampleDataService;
    private readonly IInferenceFeatureExtractor? _featureExtractor;
    private readonly IRaceDataService? _raceDataService;
    private readonly ISampleRaceSelector? _sampleRaceSelector;
    /// <summary>
    /// Read again on every rebuild, so the schema always reflects the collection's current
    /// contents.
    /// </summary>
    private readonly ObservableCollection<ColumnRoleItem> _usedColumns;
    /// <summary>
    /// Asked on each rebuild whether past-race columns may be added at all.
    /// </summary>
    private readonly Func<bool> _getCanPastRaceData;
    private readonly Action<DataTable?> _setSampleData;
    private readonly Action<bool> _setIsSampleComputing;
    private readonly Action<Task?> _setSampleComputeTask;

    /// <summary>
    /// Set by UpdateSampleData calls that arrive during a computation. Several such calls collapse
    /// into a single rerun in the finally block.
    /// </summary>
    private bool _sampleComputePending;
    /// <summary>
    /// Private copy of the busy state, used for the reentrancy check instead of reading it back
    /// from the view model.
    /// </summary>
    private bool _isSampleComputing;

    /// <summary>
    /// All three optional services are needed. If any one is null, horse-level tables get dummy
    /// values even when they have computed columns.
    /// </summary>
    private bool CanComputeServeSample => _featureExtractor != null && _raceDataService != null
        && _sampleRaceSelector != null;

    public Step3SampleDataCoordinator(
        ModelConfig config,
        ISampleDataService sampleDataService,
        IInferenceFeatureExtractor? featureExtractor,
        IRaceDataService? raceDataService,
        ISampleRaceSelector? sampleRaceSelector,
        ObservableCollection<ColumnRoleItem> usedColumns,
        Func<bool> getCanPastRaceData,
        Action<DataTable?> setSampleData,
        Action<bool> setIsSampleComputing,
        Action<Task?> setSampleComputeTask)
    {
        _config = config;
        _sampleDataService = sampleDataService;
        _featureExtractor = featureExtractor;
        _raceDataService = raceDataService;
        _sampleRaceSelector = sampleRaceSelector;
        _usedColumns = usedColumns;
        _getCanPastRaceData = getCanPastRaceData;
        _setSampleData = setSampleData;
        _setIsSampleComputing = setIsSampleComputing;
        _setSampleComputeTask = setSampleComputeTask;
    }

    /// <summary>
    /// 使用している項目からサンプルデータを作成する（ダミー値 0 で埋める）。
    /// 項目を変えた時は DataTable 作成のみ同期で行い画面を即時反映し、派生項目を含む列について
    /// 実データ計算はバックグラウンドで行う。計算完了時に実際の値で差し替える。
    /// </summary>
    public void UpdateSampleData()
    {
        // Receives one (column name, extraction key) pair per column whose value must come from
        // feature extraction.
        var serveColumns = new List<(string DisplayName, string Key)>();
        var table = BuildSampleTableColumns(serveColumns);

        // Race-level data never takes the background path, whatever columns are selected.
        if (_config.DataGranularity != DataGranularity.Horse)
        {
            _sampleDataService.FillRaceSampleData(table);
            _setSampleData(table);
            return;
        }

        if (CanComputeServeSample && serveColumns.Count > 0)
        {
            if (_isSampleComputing)
            {
                // Avoids starting a second task on the same state. The latest column set is
                // rebuilt when the running task finishes.
                _sampleComputePending = true;
                return;
            }

            // Returns before the table is published. The task itself calls _setSampleData when it
            // completes.
            _setSampleComputeTask(RecomputeServeSampleAsync(table, serveColumns));
            return;
        }

        // Reached for horse data when services are missing or no column needs extraction.
        _sampleDataService.FillHorseSampleData(table);
        _setSampleData(table);
    }

    /// <summary>使用項目から DataTable のスキーマを組み立て、スキーマ値（0埋め前の生キー）との対応も作る</summary>
    private DataTable BuildSampleTableColumns(List<(string DisplayName, string Key)> serveColumns)
    {
        var table = new DataTable();

        if (_config.DataGranularity == DataGranularity.Horse)
        {
            // Identifier columns exist only for horse-level data and are named with an ID_ prefix.
            foreach (var (_, (col, _)) in Step3ColumnCatalogLoader.RequiredIdentifiers)
            {
                table.Columns.Add($"ID_{col}", typeof(string));
            }
        }

        foreach (var item in _usedColumns)
        {
            if (item.Kind == ColumnItemKind.Derived || item.Kind == ColumnItemKind.Imported)
            {
                // Derived and imported items are added last, so that their names can be checked
                // against every other column.
                continue;
            }
            if (item.IsHorseBaseColumn)
            {
                // A horse base column expands into 18 per-horse columns. For example, an item
                // named X gives 馬1_X through 馬18_X. These columns are not added to serveColumns.
                for (var i = 1; i <= 18; i++)
                {
                    table.Columns.Add($"馬{i}_{item.Name}", typeof(string));
                }
            }
            else
            {
                table.Columns.Add(item.Name, typeof(string));
            }
        }
        if (_config.DataGranularity == DataGranularity.Horse && _getCanPastRaceData())
        {
            // Past-race columns require horse granularity, the callback returning true and
            // PastRace being enabled.
            if (_config.PastRace?.Enabled ?? false)
            {
                var pastRace = _config.PastRace;
                foreach (var key in pastRace.SelectedColumnKeys)
                {
                    if (key == "exists")
                    {
                        // The "exists" key produces no column.
                        continue;
                    }
                    // TorokuRaceCount is a single column, not one per past race. Its name comes
                    // from the definitions table, or falls back to 登録レース数.
                    if (key == "TorokuRaceCount")
                    {
                        var displayName = PastRaceColumnKeys.Definitions.TryGetValue(key, out var definition)
                            ? definition.DisplayName
                            : "登録レース数";

                        // DataTable rejects duplicate column names, and this check also keeps
                        // serveColumns at one entry per column.
                        if (!table.Columns.Contains(displayName))
                        {
                            table.Columns.Add(displayName, typeof(string));
                            serveColumns.Add((displayName, key));
                        }
                        continue;
                    }
                    // One column per past race. With PastRaceCount 3, each key adds three columns,
                    // and a count of 0 adds none.
                    for (var i = 1; i <= pastRace.PastRaceCount; i++)
                    {
                        var columnName = PastRaceColumnKeys.GetPastNDisplayName(key, i);
                        if (!table.Columns.Contains(columnName))
                        {
                            table.Columns.Add(columnName, typeof(string));
                            serveColumns.Add((columnName, PastRaceColumnKeys.GetPastNKey(key, i)));
                        }
                    }
                }
            }
        }

        // 派生項目（計算式ありの派生／先頭展開ダミー）は、列スキーマを推論時 Extract の出力名と揃える
        foreach (var item in _usedColumns)
        {
            // A derived item without a spec gets no column at all.
            if (item.Kind != ColumnItemKind.Derived || item.DerivedSpec == null)
            {
                continue;
            }
            var derivedColumnName = item.Name;
            // On a name clash, the code first tries the （派生） suffix and then numbered suffixes. If
            // A and A（派生） already exist, the column becomes A（派生2）.
            if (table.Columns.Contains(derivedColumnName))
            {
                derivedColumnName = item.Name + "（派生）";
            }
            var seq = 2;
            while (table.Columns.Contains(derivedColumnName))
            {
                derivedColumnName = $"{item.Name}（派生{seq}）";
                seq++;
            }
            table.Columns.Add(derivedColumnName, typeof(string));
            // The extraction key is the spec Id, not the display name.
            serveColumns.Add((derivedColumnName, item.DerivedSpec.Id));
        }

        // 持込項目も、推論時 Extract の出力名（持込定義ID）と揃える
        foreach (var item in _usedColumns)
        {
            // Same naming rule as derived items, using the （持込） suffixes and the imported
            // definition Id as the key.
            if (item.Kind != ColumnItemKind.Imported || item.ImportedDefinition == null)
            {
                continue;
            }
            var importedColumnName = item.Name;
            if (table.Columns.Contains(importedColumnName))
            {
                importedColumnName = item.Name + "（持込）";
            }
            var seq = 2;
            while (table.Columns.Contains(importedColumnName))
            {
                importedColumnName = $"{item.Name}（持込{seq}）";
                seq++;
            }
            table.Columns.Add(importedColumnName, typeof(string));
            serveColumns.Add((importedColumnName, item.ImportedDefinition.Id));
        }

        return table;
    }

    /// <summary>
    /// 自動選択したサンプルレースについて特徴量を抽出し、「使用している項目」に並んだ列の実際の値で
    /// サンプル表を埋め直す。出力キーとウィザード側の列名は <paramref name="serveColumns"/> で対応づける。
    /// 生成に失敗した場合はダミー値のサンプルを残す。
    /// </summary>
    private async Task RecomputeServeSampleAsync(DataTable table, IReadOnlyList<(string DisplayName, string Key)> serveColumns)
    {
        // Set before the first await, so any UpdateSampleData call made while this method is
        // suspended sees the busy state.
        _isSampleComputing = true;
        _setIsSampleComputing(true);
        try
        {
            // The null-forgiving operators rely on UpdateSampleData having checked
            // CanComputeServeSample.
            var race = await _sampleRaceSelector!.SelectAutoSampleRaceAsync();
            if (race == null)
            {
                // With no sample race available, the table falls back to dummy values.
                _sampleDataService.FillHorseSampleData(table);
                _setSampleData(table);
                return;
            }

            // DBアクセスを伴う3メソッドは別スレッドで実行してUIスレッドを占有しない
            var (horsesResult, o1Result, weightsResult) = await Task.Run(() =>
            {
                // The three queries run one after another on a single thread-pool thread.
                var horses = _raceDataService!.GetHorsesByRaceId(race.Id);
                var o1 = _raceDataService!.GetLatestO1Odds(race.Id);
                var weights = _raceDataService!.GetHorseWeightsByRaceId(race.Id);
                return (horses, o1, weights);
            });
            // Only a missing or empty horse list aborts the computation. Failed odds or weight
            // queries merely become null.
            if (!horsesResult.IsSuccess || horsesResult.Value == null || horsesResult.Value.Count == 0)
            {
                _sampleDataService.FillHorseSampleData(table);
                _setSampleData(table);
                return;
            }

            var horses = horsesResult.Value;
            var o1 = o1Result.IsSuccess ? o1Result.Value : null;
            var weights = weightsResult.IsSuccess ? weightsResult.Value : null;

            // Writes race-specific base values first. The loop below assumes row i belongs to
            // horses[i].
            _sampleDataService.FillHorseSampleDataForRace(table, race, horses, o1);

            // 抽出対象の出力キー（重複除去）
            var serveKeyToDisplay = serveColumns
                .Select(c => c.Key)
                .Distinct()
                .ToList();

            // 計算済みの派生項目／持込項目を含めるため、推論と共通の派生計算設定／カタログを渡す
            var extractionResult = await _featureExtractor!.ExtractFeaturesForRaceAsync(
                race, horses, weights, serveKeyToDisplay,
                null,
                _config.DerivedFeatures,
                _config.ImportedFeatures);

            // 馬番 → 抽出された特徴量、の対応
            var horseResultsByUmaban = extractionResult.HorseResults
                .GroupBy(h => h.Umaban)
                .ToDictionary(g => g.Key, g => g.First().Features);

            // Stops at the shorter of the horse list and the row list. Any extra rows keep the
            // values already written.
            for (var i = 0; i < horses.Count && i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                // When several results share a horse number, the first is used. A horse with no
                // result gets "—" in every computed column.
                horseResultsByUmaban.TryGetValue(horses[i].Umaban, out var features);

                foreach (var (displayName, outputKey) in serveColumns)
                {
                    // A missing key and a null value are treated alike.
                    if (features != null && features.TryGetValue(outputKey, out var value) && value != null)
                    {
                        row[displayName] = FormatServeValue(value);
                    }
                    else
                    {
                        // 計算しなかった項目ではダミー値を表示しない
                        row[displayName] = "—";
                    }
                }
            }

            // The table is published only after every row has been written.
            _setSampleData(table);
        }
        catch (Exception ex)
        {
            // The fallback fills dummy data only when no rows exist yet. Otherwise the partly
            // filled table is published as it is.
            Serilog.Log.Warning(ex, "[Step3SampleDataCoordinator] サンプルの実データ計算に失敗しました");
            try
            {
                if (table.Rows.Count == 0)
                {
                    _sampleDataService.FillHorseSampleData(table);
                }
                _setSampleData(table);
            }
            catch (Exception fallbackEx)
            {
                Serilog.Log.Warning(fallbackEx, "[Step3SampleDataCoordinator] フォールバックサンプルの生成にも失敗しました");
            }
        }
        finally
        {
            // Runs after early returns and failures as well, so the busy flag is always cleared.
            _isSampleComputing = false;
            _setIsSampleComputing(false);
            if (_sampleComputePending)
            {
                _sampleComputePending = false;
                // The flag is cleared before this call, so the rerun can start a new task and hand
                // it to _setSampleComputeTask.
                UpdateSampleData();
            }
        }
    }

    /// <summary>
    /// Floats and doubles are shown with at most three decimals in invariant culture. For example,
    /// 1.23456 gives "1.235" and 2.0 gives "2". Other values use invariant Convert.ToString, with
    /// "—" if that returns null.
    /// </summary>
    private static string FormatServeValue(object value) => value switch
    {
        float f => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        double d => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "—"
    };
}
