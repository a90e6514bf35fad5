using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using GalreMex.Services.ModelConfig.Models;
using Serilog;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込特徴量セットの <see cref="IImportedFeatureStore"/> SQLite 実装。
/// <para>
/// WAL モード + <c>busy_timeout</c> (= <c>PRAGMA</c> を接続ごとに先行適用) / 1 操作 1 <c>SqliteConnection</c> /
/// 一括取込は明示トランザクション+プリペアドステートメント再利用。置き場は
/// <c>%USERPROFILE%\Documents\GalreMex\imported-features\imported.sqlite</c>。
/// </para>
/// <para>
/// 取込方針 (<see cref="ImportedFeatureImportMode"/>): 数値尺度(間隔/比例)の値は
/// 書込前に <see cref="double.TryParse"/> (InvariantCulture・float スタイル) で検証し、
/// 非数値を含む場合は <see cref="InvalidOperationException"/> で中止する。値は <c>feature_values</c> に
/// <c>value_num</c>/<c>value_text</c> のいずれか 1 列へ書く。Merge 時は取込中の特徴量で保存済み
/// Scale/JoinKind が食い違えば <see cref="ImportedFeatureImportErrors"/> で中止する。
/// </para>
/// <para>
/// 読取りは唯一の入口 <see cref="LoadLookupAsync"/> に集約し、
/// ストア→プロバイダ間の受渡しは <see cref="ImportedFeatureLookup"/> (辞書)に限る。
/// </para>
/// </summary>
public class SqliteImportedFeatureStore : IImportedFeatureStore
{
    /// <summary>
    /// Serializes ImportAsync and DeleteAsync within this instance only. Two store instances, or
    /// another process, can still write to the same file at once, and then only SQLite's own
    /// locking and the busy timeout apply.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private const string DatabaseFileName = "imported.sqlite";
    /// <summary>
    /// Largest number of race ids bound into one IN list in LoadLookupAsync. For example, 1,200 ids
    /// are queried as three statements of 500, 500 and 200 parameters.
    /// </summary>
    private const int RaceIdFilterChunkSize = 500;

    /// <summary>
    /// WAL lets readers proceed while a writer holds the file. busy_timeout makes a blocked
    /// statement wait up to 5000 ms before failing with a busy error, instead of failing at once.
    /// Both settings are sent as one command text on every new connection.
    /// </summary>
    private const string PragmaSql = """
        PRAGMA journal_mode = WAL;
        PRAGMA busy_timeout = 5000;
        """;

    /// <summary>
    /// Virtual so a subclass can relocate the store. GetDatabasePath and BuildConnectionString both
    /// go through it, so overriding this one method moves the whole database.
    /// </summary>
    public virtual string GetDataDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "GalreMex", "imported-features");

    public string GetDatabasePath() => Path.Combine(GetDataDirectory(), DatabaseFileName);

    private string BuildConnectionString()
    {
        // ファイルアクセスの直前にのみディレクトリを作成
        var dir = GetDataDirectory();
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        return new SqliteConnectionStringBuilder
        {
            DataSource = GetDatabasePath(),
            // 接続プールを使わない(接続ごとに PRAGMA を適用するため)
            Pooling = false,
        }.ToString();
    }

    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(BuildConnectionString());
        await connection.OpenAsync().ConfigureAwait(false);
        await ApplyPragmasAsync(connection).ConfigureAwait(false);
        await EnsureSchemaAsync(connection).ConfigureAwait(false);
        return connection;
    }

    private static async Task ApplyPragmasAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = PragmaSql;
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The composite primary key makes each (feature, race, horse) triple unique. Replace-mode
    /// inserts depend on this to reject duplicates, and Merge-mode upserts depend on it to find the
    /// row to overwrite. race_id and ketto_num default to the empty string, matching how
    /// ImportAsync writes missing keys, so a horse-only row stores race_id as '' rather than NULL.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS definitions (
              id TEXT PRIMARY KEY, name TEXT NOT NULL, description TEXT NULL,
              join_kind TEXT NOT NULL, scale TEXT NOT NULL,
              source_file TEXT NULL, imported_at TEXT NOT NULL, row_count INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS feature_values (
              feature_id TEXT NOT NULL, race_id TEXT NOT NULL DEFAULT '', ketto_num TEXT NOT NULL DEFAULT '',
              value_num REAL NULL, value_text TEXT NULL,
              PRIMARY KEY (feature_id, race_id, ketto_num));
            """;
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ImportedFeatureDefinition>> GetAllDefinitionsAsync()
    {
        await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        // Rows come back sorted by id, so the list order is stable between calls.
        cmd.CommandText = """
            SELECT id, name, description, join_kind, scale, source_file, imported_at, row_count
            FROM definitions ORDER BY id
            """;
        var result = new List<ImportedFeatureDefinition>();
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
            result.Add(ReadDefinition(reader));
        return result;
    }

    /// <inheritdoc />
    public async Task<ImportedFeatureDefinition?> GetDefinitionAsync(string id)
    {
        // Blank or whitespace ids return null without opening the database, the same result as an
        // id that is not stored.
        if (string.IsNullOrWhiteSpace(id))
            return null;
        await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, description, join_kind, scale, source_file, imported_at, row_count
            FROM definitions WHERE id = @id
            """;
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        // id is the primary key, so at most one row can match.
        return await reader.ReadAsync().ConfigureAwait(false)
            ? ReadDefinition(reader)
            : null;
    }

    /// <inheritdoc />
    public async Task ImportAsync(
        ImportedFeatureDefinition definition,
        IReadOnlyList<ImportedFeatureRow> rows,
        ImportedFeatureImportMode mode = ImportedFeatureImportMode.Replace)
    {
        // Validation and parsing happen before the lock is taken and before any connection is
        // opened, so a bad definition or a non-numeric value leaves the file untouched. A null
        // rows list is treated as empty. In Replace mode that clears every stored value of the
        // feature and saves its definition with RowCount 0.
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        if (string.IsNullOrWhiteSpace(definition.Id))
            throw new ArgumentException("definition.Id を指定してください", nameof(definition));
        rows ??= Array.Empty<ImportedFeatureRow>();
        Log.Information(
            "[SqliteImportedFeatureStore] 取込開始: Id={FeatureId}, JoinKind={JoinKind}, Scale={Scale}, Rows={RowCount}, Mode={Mode}",
            definition.Id, definition.JoinKind, definition.Scale, rows.Count, mode);

        // 数値尺度(間隔/比例)は値を事前パースして書込前に検証する。非数値を含めば中止。
        var isNumeric = definition.Scale is ScaleType.Interval or ScaleType.Ratio;
        // For Interval and Ratio scales, numericValues holds one parsed double per row,
        // index-aligned with rows, and the insert loop reads it by the same index. For other
        // scales it stays null and the raw strings are stored.
        double[]? numericValues;
        try
        {
            numericValues = isNumeric ? ParseNumericValues(definition.Id, rows) : null;
        }
        catch (InvalidOperationException ex)
        {
            // The parse failure is logged here as a warning only. It is rethrown before the try
            // block that logs write failures, so it is not logged a second time as an error.
            Log.Warning(ex, "[SqliteImportedFeatureStore] 取込中止 (数値検証エラー・無書込): Id={FeatureId}", definition.Id);
            throw;
        }

        // The caller's definition is not modified. The timestamp and the recomputed RowCount are
        // set on this copy, and any RowCount the caller passed is overwritten below.
        var persisted = CloneDefinition(definition);
        // Local time. It is written in round-trip "O" format, which keeps the offset, so
        // ReadDefinition can parse it back with the same kind.
        persisted.ImportedAt = DateTime.Now;

        // The semaphore is awaited before the connection opens, so at most one write from this
        // instance holds a transaction at a time. The finally block releases it on every path,
        // including the mismatch throws below.
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // Every command below is attached to this transaction. If any step throws, the
            // transaction is disposed without a commit and SQLite rolls it back, so a failed
            // import leaves neither partial values nor an updated definition.
            await using var transaction = connection.BeginTransaction();

            // Merge 時は取込中の特徴量で保存済み定義の性質(Scale / JoinKind)の相反を検証する
            if (mode == ImportedFeatureImportMode.Merge)
            {
                await using var scaleCmd = connection.CreateCommand();
                scaleCmd.Transaction = transaction;
                scaleCmd.CommandText = "SELECT scale, join_kind FROM definitions WHERE id = @id";
                scaleCmd.Parameters.AddWithValue("@id", persisted.Id);
                await using var scaleReader = await scaleCmd.ExecuteReaderAsync().ConfigureAwait(false);
                // When no definition with this id is stored, there is nothing to compare and the
                // merge proceeds as a first import. The comparison uses the enum names written by
                // the upsert at the end of this method; for example, a stored "Ratio" against an
                // incoming Scale of Interval throws ScaleMismatch.
                if (await scaleReader.ReadAsync().ConfigureAwait(false))
                {
                    var existingScale = scaleReader.IsDBNull(0) ? null : scaleReader.GetString(0);
                    var existingJoinKind = scaleReader.IsDBNull(1) ? null : scaleReader.GetString(1);
                    if (existingScale is not null && existingScale != persisted.Scale.ToString())
                    {
                        throw ImportedFeatureImportErrors.ScaleMismatch();
                    }
                    // JoinKind is checked only after Scale passes, so when both differ the error
                    // reported is ScaleMismatch.
                    if (existingJoinKind is not null && existingJoinKind != persisted.JoinKind.ToString())
                    {
                        throw ImportedFeatureImportErrors.JoinKindMismatch();
                    }
                }
            }

            // Replace removes only this feature's values before inserting, so other features are
            // untouched. The definition row is not deleted; the upsert below overwrites it.
            if (mode == ImportedFeatureImportMode.Replace)
            {
                await using var deleteValuesCmd = connection.CreateCommand();
                deleteValuesCmd.Transaction = transaction;
                deleteValuesCmd.CommandText = "DELETE FROM feature_values WHERE feature_id = @feature_id";
                deleteValuesCmd.Parameters.AddWithValue("@feature_id", persisted.Id);
                await deleteValuesCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // With no rows the insert step is skipped, but the count and the definition upsert
            // still run, so an empty import still records the definition.
            if (rows.Count > 0)
            {
                // 挿入本体: プリペアド文を再利用して大量行のオーバーヘッドを抑える
                await using var insertValuesCmd = connection.CreateCommand();
                insertValuesCmd.Transaction = transaction;
                // In Merge mode, a row whose (race, horse) key already exists overwrites both
                // value columns, keys absent from rows keep their stored values, and the later of
                // two duplicate input rows wins. In Replace mode the feature's values were just
                // cleared, so a plain insert is used, and two input rows with the same key fail on
                // the primary key and abort the whole import.
                insertValuesCmd.CommandText = mode == ImportedFeatureImportMode.Merge
                    ? """
                        INSERT INTO feature_values (feature_id, race_id, ketto_num, value_num, value_text)
                        VALUES (@feature_id, @race_id, @ketto_num, @value_num, @value_text)
                        ON CONFLICT(feature_id, race_id, ketto_num) DO UPDATE SET
                          value_num = excluded.value_num, value_text = excluded.value_text
                        """
                    : """
                        INSERT INTO feature_values (feature_id, race_id, ketto_num, value_num, value_text)
                        VALUES (@feature_id, @race_id, @ketto_num, @value_num, @value_text)
                        """;
                // The parameters are created once, and only their Value is reassigned per row.
                // feature_id is fixed for the whole import, so it is set once here.
                var featureIdParam = insertValuesCmd.CreateParameter();
                featureIdParam.ParameterName = "@feature_id";
                featureIdParam.Value = persisted.Id;
                insertValuesCmd.Parameters.Add(featureIdParam);

                var raceIdParam = insertValuesCmd.CreateParameter();
                raceIdParam.ParameterName = "@race_id";
                insertValuesCmd.Parameters.Add(raceIdParam);

                var kettoParam = insertValuesCmd.CreateParameter();
                kettoParam.ParameterName = "@ketto_num";
                insertValuesCmd.Parameters.Add(kettoParam);

                var valueNumParam = insertValuesCmd.CreateParameter();
                valueNumParam.ParameterName = "@value_num";
                insertValuesCmd.Parameters.Add(valueNumParam);

                var valueTextParam = insertValuesCmd.CreateParameter();
                valueTextParam.ParameterName = "@value_text";
                insertValuesCmd.Parameters.Add(valueTextParam);

                // Prepared after all five parameters are added, so the statement is compiled once
                // and reused for every row.
                insertValuesCmd.Prepare();

                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    // Null keys are stored as the empty string, matching the column defaults. A
                    // row with no race id and a row with race id "" therefore land on the same
                    // key.
                    raceIdParam.Value = row.RaceId ?? string.Empty;
                    kettoParam.Value = row.KettoNum ?? string.Empty;
                    if (isNumeric)
                    {
                        // The null-forgiving operator relies on isNumeric, because numericValues
                        // is non-null exactly when isNumeric is true.
                        valueNumParam.Value = numericValues![i];
                        valueTextParam.Value = DBNull.Value;
                    }
                    else
                    {
                        valueNumParam.Value = DBNull.Value;
                        valueTextParam.Value = row.RawValue;
                    }
                    // Runs synchronously inside the loop. All rows share the open transaction, so
                    // other connections see them only after the commit.
                    insertValuesCmd.ExecuteNonQuery();
                }
            }

            // 件数はテーブルから再計算して定義に保存する
            await using (var scaleCmd = connection.CreateCommand())
            {
                scaleCmd.Transaction = transaction;
                // Counting after the inserts makes RowCount reflect the table, not the input. For
                // example, merging 10 rows into 100 stored ones where 4 keys overlap adds 6 rows
                // and gives a count of 106.
                scaleCmd.CommandText = "SELECT COUNT(*) FROM feature_values WHERE feature_id = @feature_id";
                scaleCmd.Parameters.AddWithValue("@feature_id", persisted.Id);
                var countObj = await scaleCmd.ExecuteScalarAsync().ConfigureAwait(false);
                persisted.RowCount = Convert.ToInt32(countObj, CultureInfo.InvariantCulture);
            }

            await using (var scaleCmd = connection.CreateCommand())
            {
                scaleCmd.Transaction = transaction;
                // In both modes the upsert replaces every column of an existing definition,
                // including name and description.
                scaleCmd.CommandText = """
                    INSERT INTO definitions (id, name, description, join_kind, scale, source_file, imported_at, row_count)
                    VALUES (@id, @name, @description, @join_kind, @scale, @source_file, @imported_at, @row_count)
                    ON CONFLICT(id) DO UPDATE SET
                      name = excluded.name, description = excluded.description,
                      join_kind = excluded.join_kind, scale = excluded.scale,
                      source_file = excluded.source_file, imported_at = excluded.imported_at,
                      row_count = excluded.row_count
                    """;
                scaleCmd.Parameters.AddWithValue("@id", persisted.Id);
                scaleCmd.Parameters.AddWithValue("@name", persisted.Name ?? string.Empty);
                scaleCmd.Parameters.AddWithValue("@description", (object?)persisted.Description ?? DBNull.Value);
                scaleCmd.Parameters.AddWithValue("@join_kind", persisted.JoinKind.ToString());
                scaleCmd.Parameters.AddWithValue("@scale", persisted.Scale.ToString());
                scaleCmd.Parameters.AddWithValue("@source_file", (object?)persisted.SourceFileName ?? DBNull.Value);
                // ImportedAt was set on the copy above, so the null-forgiving access cannot fail
                // here.
                scaleCmd.Parameters.AddWithValue("@imported_at",
                    persisted.ImportedAt!.Value.ToString("O", CultureInfo.InvariantCulture));
                scaleCmd.Parameters.AddWithValue("@row_count", persisted.RowCount);
                await scaleCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // The log line after the commit reports the recounted total, not the number of input
            // rows.
            await transaction.CommitAsync().ConfigureAwait(false);
            Log.Information(
                "[SqliteImportedFeatureStore] 取込完了: Id={FeatureId}, Rows={RowCount}, Mode={Mode}",
                persisted.Id, persisted.RowCount, mode);
        }
        catch (Exception ex)
        {
            // Logs the failure with the caller's id and rethrows the original exception. This
            // covers the ScaleMismatch and JoinKindMismatch errors thrown above as well.
            Log.Error(ex, "[SqliteImportedFeatureStore] 取込失敗: Id={FeatureId}", definition.Id);
            throw;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// 数値尺度の値を取込前に検証する。失敗時は <see cref="InvalidOperationException"/> で中止。
    /// </summary>
    private static double[] ParseNumericValues(string featureId, IReadOnlyList<ImportedFeatureRow> rows)
    {
        // The whole import stops at the first value that fails to parse or parses to NaN or
        // infinity, so the text "NaN" or an overflowing "1e400" is refused. The Float style with
        // the invariant culture accepts "1.5", "-2" and "3e4". It rejects "1,5" and thousands
        // separators, and a null raw value also fails.
        var values = new double[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            var raw = rows[i].RawValue;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
                !double.IsFinite(parsed))
            {
                throw new InvalidOperationException(
                    $"持込特徴量 '{featureId}' の値 '{raw}' を数値として取り込めません。数値尺度(間隔/比例)の値は事前に検証してから渡してください。");
            }
            values[i] = parsed;
        }
        return values;
    }

    /// <summary>
    /// Property-by-property copy, so ImportAsync can set ImportedAt and RowCount without touching
    /// the caller's object.
    /// </summary>
    private static ImportedFeatureDefinition CloneDefinition(ImportedFeatureDefinition source) =>
        new()
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            JoinKind = source.JoinKind,
            Scale = source.Scale,
            SourceFileName = source.SourceFileName,
            ImportedAt = source.ImportedAt,
            RowCount = source.RowCount,
        };

    /// <inheritdoc />
    public async Task DeleteAsync(string id)
    {
        // Blank ids are ignored without error. An unknown id simply deletes zero rows and commits.
        if (string.IsNullOrWhiteSpace(id))
            return;
        Log.Information("[SqliteImportedFeatureStore] 削除実行: Id={FeatureId}", id);
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // Values and the definition are deleted in one transaction, so either both deletions
            // take effect or neither does.
            await using var transaction = connection.BeginTransaction();
            await using (var deleteValuesCmd = connection.CreateCommand())
            {
                deleteValuesCmd.Transaction = transaction;
                deleteValuesCmd.CommandText = "DELETE FROM feature_values WHERE feature_id = @id";
                deleteValuesCmd.Parameters.AddWithValue("@id", id);
                await deleteValuesCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            await using (var deleteValuesCmd = connection.CreateCommand())
            {
                deleteValuesCmd.Transaction = transaction;
                deleteValuesCmd.CommandText = "DELETE FROM definitions WHERE id = @id";
                deleteValuesCmd.Parameters.AddWithValue("@id", id);
                await deleteValuesCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            await transaction.CommitAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[SqliteImportedFeatureStore] 削除失敗: Id={FeatureId}", id);
            throw;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<ImportedFeatureLookup> LoadLookupAsync(
        IReadOnlyCollection<ImportedFeatureDefinition> definitions,
        IReadOnlyCollection<string>? raceIdFilter = null)
    {
        // A null or empty definitions list returns the shared empty lookup without opening the
        // database.
        definitions ??= Array.Empty<ImportedFeatureDefinition>();
        if (definitions.Count == 0)
            return ImportedFeatureLookup.Empty;

        Log.Information(
            "[SqliteImportedFeatureStore] ルックアップ読込: Definitions={DefinitionCount}, RaceIdFilter={FilterCount}",
            definitions.Count,
            raceIdFilter?.Count.ToString() ?? "なし(全量)");

        // One connection serves every definition and every chunk. No explicit transaction is
        // opened, so each query reads in its own implicit transaction.
        await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

        var result = new Dictionary<string, IReadOnlyDictionary<string, object?>>();

        foreach (var definition in definitions)
        {
            // Every requested definition gets an entry in the result even when no values match, so
            // callers can look up any requested id without a missing-key case.
            var byKey = new Dictionary<string, object?>();

            // 絞込指定があり、かつレース単位定義の場合のみフィルタを掛ける(馬単位定義は全値を常に保持する)
            var useFilter = raceIdFilter != null
                && (definition.JoinKind == ImportedFeatureJoinKind.Race ||
                    definition.JoinKind == ImportedFeatureJoinKind.RaceHorse);

            // 空集合の RaceId フィルタは IN () 相当 = 一致なしで早期リターン(SQL 文を組み立てない)。
            if (useFilter && raceIdFilter!.Count == 0)
            {
                result[definition.Id] = byKey;
                continue;
            }

            // For example, a filter of 1,200 race ids on a Race feature runs three queries of 500,
            // 500 and 200 ids, and all three fill the same byKey dictionary.
            if (useFilter)
            {
                // IN 句は多数 RaceId でクエリが肥大するため SQLite 上限内のチャンク(500)で分割する
                foreach (var chunk in raceIdFilter!.Chunk(RaceIdFilterChunkSize))
                {
                    await using var cmd = connection.CreateCommand();
                    cmd.Parameters.AddWithValue("@feature_id", definition.Id);
                    // Parameter names are generated per chunk as @rid0, @rid1 and so on. Only
                    // these placeholders are spliced into the SQL; the race id values themselves
                    // are bound in the loop below.
                    var raceIdParamNames = string.Join(",", Enumerable.Range(0, chunk.Length).Select(i => $"@rid{i}"));
                    cmd.CommandText = $"""
                        SELECT race_id, ketto_num, value_num, value_text
                        FROM feature_values WHERE feature_id = @feature_id AND race_id IN ({raceIdParamNames})
                        """;
                    for (int i = 0; i < chunk.Length; i++)
                        cmd.Parameters.AddWithValue($"@rid{i}", chunk[i]);
                    await ReadValuesIntoAsync(cmd, definition.JoinKind, byKey).ConfigureAwait(false);
                }
            }
            else
            {
                // When there is no filter, or the join kind is not Race or RaceHorse, every stored
                // value of the feature is loaded.
                await using var cmd = connection.CreateCommand();
                cmd.Parameters.AddWithValue("@feature_id", definition.Id);
                cmd.CommandText = """
                    SELECT race_id, ketto_num, value_num, value_text
                    FROM feature_values WHERE feature_id = @feature_id
                    """;
                await ReadValuesIntoAsync(cmd, definition.JoinKind, byKey).ConfigureAwait(false);
            }

            result[definition.Id] = byKey;
        }

        return new ImportedFeatureLookup(result);
    }

    /// <summary>
    /// Each row becomes one dictionary entry: value_num as a double if set, otherwise value_text as
    /// a string, otherwise null. Keys come from ImportedFeatureLookup.BuildKey with the
    /// definition's join kind, and a repeated key overwrites the earlier value instead of throwing.
    /// </summary>
    private static async Task ReadValuesIntoAsync(
        SqliteCommand cmd, ImportedFeatureJoinKind joinKind, Dictionary<string, object?> byKey)
    {
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // race_id and ketto_num are declared NOT NULL, so they are read without a null check.
            var raceId = reader.GetString(0);
            var kettoNum = reader.GetString(1);
            object? value;
            if (!reader.IsDBNull(2))
                value = reader.GetDouble(2);
            else if (!reader.IsDBNull(3))
                value = reader.GetString(3);
            else
                value = null;
            var key = ImportedFeatureLookup.BuildKey(joinKind, raceId, kettoNum);
            byKey[key] = value;
        }
    }

    /// <inheritdoc />
    public async Task<ImportedFeatureValuesPage> GetValuesPageAsync(string featureId, int limit, string? keyFilter = null)
    {
        // A blank id returns an empty page without opening the database.
        if (string.IsNullOrWhiteSpace(featureId))
            return new ImportedFeatureValuesPage { Items = Array.Empty<ImportedFeatureValueRow>(), TotalCount = 0 };

        // Negative limits become 0, because SQLite treats a negative LIMIT as no limit and would
        // otherwise return every row of the feature. LIMIT 0 returns no items, but TotalCount is
        // still computed.
        if (limit <= 0) limit = 0;

        await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
        // The count and the page query share this transaction. In WAL mode both therefore read the
        // same snapshot, and TotalCount matches the rows the page was taken from.
        await using var transaction = connection.BeginTransaction();

        bool hasFilter = !string.IsNullOrEmpty(keyFilter);
        // The filter is a prefix match on either race_id or ketto_num. For input "2024_1" the
        // pattern becomes "2024\_1%", so the underscore matches only itself. A null or empty
        // filter disables filtering.
        string? escapedFilter = hasFilter ? $"{EscapeLikePattern(keyFilter!)}%" : null;

        int total;
        await using (var totalCmd = connection.CreateCommand())
        {
            totalCmd.Transaction = transaction;
            totalCmd.Parameters.AddWithValue("@feature_id", featureId);
            if (hasFilter)
            {
                totalCmd.CommandText = """
                    SELECT COUNT(*) FROM feature_values
                    WHERE feature_id = @feature_id
                      AND (race_id LIKE @filter ESCAPE '\' OR ketto_num LIKE @filter ESCAPE '\')
                    """;
                totalCmd.Parameters.AddWithValue("@filter", escapedFilter);
            }
            else
            {
                totalCmd.CommandText = "SELECT COUNT(*) FROM feature_values WHERE feature_id = @feature_id";
            }
            var totalObj = await totalCmd.ExecuteScalarAsync().ConfigureAwait(false);
            total = Convert.ToInt32(totalObj, CultureInfo.InvariantCulture);
        }

        var items = new List<ImportedFeatureValueRow>();
        await using (var dataCmd = connection.CreateCommand())
        {
            dataCmd.Transaction = transaction;
            dataCmd.Parameters.AddWithValue("@feature_id", featureId);
            dataCmd.Parameters.AddWithValue("@limit", limit);
            if (hasFilter)
            {
                // Ordering by race_id and then ketto_num keeps the page stable between calls.
                // There is no offset, so only the first limit rows can ever be returned.
                dataCmd.CommandText = """
                    SELECT race_id, ketto_num, value_num, value_text
                    FROM feature_values
                    WHERE feature_id = @feature_id
                      AND (race_id LIKE @filter ESCAPE '\' OR ketto_num LIKE @filter ESCAPE '\')
                    ORDER BY race_id, ketto_num
                    LIMIT @limit
                    """;
                dataCmd.Parameters.AddWithValue("@filter", escapedFilter);
            }
            else
            {
                dataCmd.CommandText = """
                    SELECT race_id, ketto_num, value_num, value_text
                    FROM feature_values
                    WHERE feature_id = @feature_id
                    ORDER BY race_id, ketto_num
                    LIMIT @limit
                    """;
            }
            await using var reader = await dataCmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                items.Add(new ImportedFeatureValueRow
                {
                    RaceId = reader.GetString(0),
                    KettoNum = reader.GetString(1),
                    ValueNum = reader.IsDBNull(2) ? null : reader.GetDouble(2),
                    ValueText = reader.IsDBNull(3) ? null : reader.GetString(3),
                });
            }
        }

        return new ImportedFeatureValuesPage { Items = items, TotalCount = total };
    }

    /// <summary>SQLite LIKE のワイルドカード文字(%/_)とエスケープ文字(\)をエスケープする。</summary>
    private static string EscapeLikePattern(string value) =>
        value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <inheritdoc />
    public async Task<ImportedFeatureValueStats?> GetValueStatsAsync(string featureId)
    {
        // Blank ids return null without opening the database.
        if (string.IsNullOrWhiteSpace(featureId))
            return null;

        await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.Parameters.AddWithValue("@feature_id", featureId);
        // COUNT, MIN, MAX and AVG over a column skip NULLs, so the numeric figures cover only
        // value_num and the text counts cover only value_text. An aggregate query without GROUP BY
        // always yields exactly one row.
        cmd.CommandText = """
            SELECT
              COUNT(value_num), MIN(value_num), MAX(value_num), AVG(value_num),
              COUNT(value_text), COUNT(DISTINCT value_text)
            FROM feature_values WHERE feature_id = @feature_id
            """;
        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        if (!await reader.ReadAsync().ConfigureAwait(false))
            return null;

        var numericCount = reader.GetInt32(0);
        var textCount = reader.GetInt32(4);
        // An unknown id, or a feature with no stored values, gives zero counts and returns null
        // rather than a stats object with empty fields. For example, the values 2, 4 and 9 give
        // NumericCount 3, Min 2, Max 9 and Average 5.
        if (numericCount == 0 && textCount == 0)
            return null;

        return new ImportedFeatureValueStats
        {
            NumericCount = numericCount,
            Min = reader.IsDBNull(1) ? null : reader.GetDouble(1),
            Max = reader.IsDBNull(2) ? null : reader.GetDouble(2),
            Average = reader.IsDBNull(3) ? null : reader.GetDouble(3),
            TextCount = textCount,
            DistinctTextCount = reader.GetInt32(5),
        };
    }

    /// <summary>
    /// Reverses the encoding used by ImportAsync. Enums were stored with ToString and are parsed
    /// back by name, so an unrecognised name throws. imported_at was stored in "O" format, and
    /// RoundtripKind restores its kind. Column positions must match the SELECT lists in
    /// GetAllDefinitionsAsync and GetDefinitionAsync.
    /// </summary>
    private static ImportedFeatureDefinition ReadDefinition(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0),
        Name = reader.GetString(1),
        Description = reader.IsDBNull(2) ? null : reader.GetString(2),
        JoinKind = Enum.Parse<ImportedFeatureJoinKind>(reader.GetString(3)),
        Scale = Enum.Parse<ScaleType>(reader.GetString(4)),
        SourceFileName = reader.IsDBNull(5) ? null : reader.GetString(5),
        ImportedAt = DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        RowCount = reader.GetInt32(7),
    };
}
