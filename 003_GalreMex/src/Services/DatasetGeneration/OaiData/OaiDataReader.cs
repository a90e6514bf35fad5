/*
 * Reads .oaidata files, laid out as a fixed-size header, then a UTF-8 JSON metadata block whose
 * byte length the header gives, then Parquet data. ReadMetadataAsync parses the first two parts.
 * ReadRowsAsync parses them again on its own stream, so the position lands at the Parquet data,
 * and then streams DatasetRow objects one row group at a time. It sorts columns into Identifiers
 * and Features using the metadata's column lists. ReadAllRowsAsync and ReadAllAsync buffer that
 * stream into a list. Each method opens and closes its own FileStream, so calls share no state and
 * DisposeAsync has nothing to release.
 */
using Newtonsoft.Json;
using GalreMex.Services.DatasetGeneration.Models;
using Parquet;
using Parquet.Schema;
using Serilog;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// .oaidataファイルから学習データを読み込むリーダー
/// </summary>
public class OaiDataReader : IAsyncDisposable
{
    /// <summary>
    /// ファイルのヘッダーとメタデータを読み込む
    /// </summary>
    public async Task<OaiDataMetadata> ReadMetadataAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // FileShare.Read lets other readers keep the same file open while this stream reads it.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // ヘッダーを読み込み
        var headerBytes = new byte[OaiDataFormat.HeaderSize];
        // ReadExactlyAsync throws if the file is shorter than the header, so a truncated file
        // fails here instead of yielding a partial header.
        await stream.ReadExactlyAsync(headerBytes, cancellationToken);
        var header = OaiDataHeader.FromBytes(headerBytes);

        // The header is checked before its MetadataSize is used to size the next buffer.
        if (!header.IsValid())
        {
            throw new InvalidDataException($"Invalid .oaidata file: {filePath}");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // メタデータを読み込み
        var metadataBytes = new byte[header.MetadataSize];
        await stream.ReadExactlyAsync(metadataBytes, cancellationToken);

        var json = Encoding.UTF8.GetString(metadataBytes);
        var metadata = JsonConvert.DeserializeObject<OaiDataMetadata>(json);

        // A metadata block containing the JSON literal null deserializes to null, which becomes an
        // InvalidDataException here, so callers never receive null.
        return metadata ?? throw new InvalidDataException($"Failed to parse metadata from: {filePath}");
    }

    /// <summary>
    /// ファイルから全行を一括読み込み（後方互換用）
    /// </summary>
    /// <remarks>
    /// 大容量メモリ警告あり。通常は ReadRowsAsync を使用してください。
    /// この一括メソッドはテストや小さなファイルのためにのみ提供されています。
    /// </remarks>
    public async Task<List<DatasetRow>> ReadAllRowsAsync(string filePath, CancellationToken ct = default)
    {
        // Every row is held in memory at once, so memory use grows with the total row count of the
        // file.
        var rows = new List<DatasetRow>();

        await foreach (var row in ReadRowsAsync(filePath, ct))
        {
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// ファイルから行を列指向の効率的なストリーミングで読み込み（IAsyncEnumerable）
    /// </summary>
    /// <remarks>
    /// Row Groupごとに以下の手順でデータを効率的に読み込みます：
    /// 1. 列指向ストレージから全値を配列で一度に読み込み
    /// 2. 行ごとに DatasetRow オブジェクトを構築
    /// 3. Dictionary ルックアップで N^2 複雑度を回避
    /// メモリはRow Group単位で解放されます。
    /// </remarks>
    public async IAsyncEnumerable<DatasetRow> ReadRowsAsync(
        string filePath,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The stream stays open across yields and is disposed only when enumeration finishes or
        // the enumerator is disposed.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // ヘッダーとメタデータをスキップ
        var headerBytes = new byte[OaiDataFormat.HeaderSize];
        // The header and metadata must be consumed here even though ReadMetadataAsync does the
        // same work, because the Parquet data starts right after them and the metadata's column
        // lists drive row building below.
        await stream.ReadExactlyAsync(headerBytes, ct);

        var header = OaiDataHeader.FromBytes(headerBytes);
        if (!header.IsValid())
        {
            throw new InvalidDataException($"Invalid .oaidata file: {filePath}");
        }

        // メタデータを読み込み（スキーマ情報のため）
        var metadataBytes = new byte[header.MetadataSize];
        await stream.ReadExactlyAsync(metadataBytes, ct);

        var json = Encoding.UTF8.GetString(metadataBytes);
        var metadata = JsonConvert.DeserializeObject<OaiDataMetadata>(json);

        if (metadata == null)
        {
            throw new InvalidDataException($"Failed to parse metadata from: {filePath}");
        }

        // ParquetReaderからデータを読み込み
        var parquetStream = new ReadOnlySubStream(stream, stream.Position);
        // Parquet parsing begins at the current position, which the two exact reads above have
        // left just past the metadata block.
        await using var reader = await ParquetReader.CreateAsync(parquetStream, null, true, ct);

        // Row Groupごとに処理（列指向で効率的に読み込み）
        for (int rowGroupIndex = 0; rowGroupIndex < reader.RowGroupCount; rowGroupIndex++)
        {
            // Cancellation is checked once per row group here and once per row below, so a cancel
            // takes effect between yielded rows.
            ct.ThrowIfCancellationRequested();

            using var rowGroupReader = reader.OpenRowGroupReader(rowGroupIndex);

            int rowCount = (int)rowGroupReader.RowCount;

            // Row Group 全体を Dictionary<FieldName, Value[]> に一括読み込み（列指向）
            var columnData = new Dictionary<string, object?[]>();
            // Every data field in the schema is loaded, including columns that no metadata list
            // refers to.
            var dataFields = reader.Schema.DataFields;

            foreach (var field in dataFields)
            {
                // Each column becomes an object array of length rowCount, and rowIdx indexes it
                // below.
                var values = await ReadColumnAsObjectsAsync(rowGroupReader, field, rowCount, ct);
                columnData[field.Name] = values;
            }

            // 行ごとに DatasetRow を構築（Dictionary ルックアップで効率的にアクセス）
            for (int rowIdx = 0; rowIdx < rowCount; rowIdx++)
            {
                ct.ThrowIfCancellationRequested();

                var row = new DatasetRow();

                // RaceId, RaceDate
                if (columnData.TryGetValue("RaceId", out var raceIdArray))
                {
                    // A null RaceId becomes an empty string.
                    row.RaceId = raceIdArray[rowIdx]?.ToString() ?? "";
                }
                if (columnData.TryGetValue("RaceDate", out var raceDateArray))
                {
                    // A null or unparseable RaceDate becomes 0 through ConvertToInt.
                    row.RaceDate = ConvertToInt(raceDateArray[rowIdx]);
                }

                // Identifiers
                var identifierSet = new HashSet<string>(metadata.Columns.Identifiers);
                // An identifier listed in the metadata but missing from the Parquet schema is
                // skipped without error.
                foreach (var colName in metadata.Columns.Identifiers)
                {
                    if (columnData.TryGetValue(colName, out var values))
                    {
                        // The null-forgiving operator only silences the compiler, so a null column
                        // value is stored as null.
                        row.Identifiers[colName] = values[rowIdx]!;
                    }
                }

                // AnalysisData
                foreach (var colName in metadata.Columns.AnalysisData)
                {
                    // An analysis column that is also an identifier takes its value from
                    // row.Identifiers. If that identifier column was missing from the file, the
                    // feature is missing as well.
                    if (identifierSet.Contains(colName))
                    {
                        // Identifierと重複する列は Identifiers の値を Features にコピー
                        if (row.Identifiers.TryGetValue(colName, out var identifierValue))
                        {
                            row.Features[colName] = identifierValue;
                        }
                    }
                    else if (columnData.TryGetValue(colName, out var values))
                    {
                        row.Features[colName] = values[rowIdx]!;
                    }
                }

                // Target
                if (columnData.TryGetValue("Target", out var targetArray))
                {
                    // Target stays boxed, with the CLR type of its Parquet column, for example a
                    // boxed double for a double field.
                    row.Target = targetArray[rowIdx];
                }

                // The column arrays for this group are replaced when the loop reaches the next row
                // group, so only one group's values are held at a time.
                yield return row;
            }
        }
    }

    /// <summary>
    /// ファイルの全データとメタデータを読み込む
    /// </summary>
    public async Task<(OaiDataMetadata Metadata, List<DatasetRow> Rows)> ReadAllAsync(string filePath, CancellationToken ct = default)
    {
        // The file is opened and its header and metadata parsed twice: once here and once inside
        // ReadRowsAsync.
        var metadata = await ReadMetadataAsync(filePath);
        var rows = await ReadAllRowsAsync(filePath, ct);
        return (metadata, rows);
    }

    /// <summary>
    /// .oaidataファイルが有効か確認
    /// </summary>
    public async Task<bool> ValidateFileAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return false;

            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // A file shorter than the header returns false before any read, rather than throwing.
            if (stream.Length < OaiDataFormat.HeaderSize)
                return false;

            var headerBytes = new byte[OaiDataFormat.HeaderSize];
            await stream.ReadExactlyAsync(headerBytes, 0, headerBytes.Length);

            var header = OaiDataHeader.FromBytes(headerBytes);
            // Only the header is checked; the metadata JSON and the Parquet data are not parsed.
            return header.IsValid();
        }
        catch (Exception ex)
        {
            // Any exception, including an I/O or access error, is logged and reported as an
            // invalid file.
            Log.Warning(ex, "[OaiDataReader] ファイル検証失敗: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// ディレクトリ内の全ファイルのメタデータを読み込む
    /// </summary>
    public async Task<List<(string FilePath, OaiDataMetadata Metadata)>> EnumerateFilesAsync(string directory)
    {
        var results = new List<(string, OaiDataMetadata)>();

        if (!Directory.Exists(directory))
            return results;

        // Only files directly inside the directory match; subdirectories are not searched.
        var files = Directory.GetFiles(directory, "*.oaidata");
        foreach (var file in files)
        {
            try
            {
                var metadata = await ReadMetadataAsync(file);
                results.Add((file, metadata));
            }
            catch (Exception ex)
            {
                // A failing file is logged and left out, so the result can hold fewer entries than
                // files found.
                Log.Warning(ex, "[OaiDataReader] メタデータ読み込み失敗、スキップ: {FilePath}", file);
            }
        }

        return results;
    }

    /// <summary>
    /// Parquet列を object[] として読み込む
    /// </summary>
    private static async Task<object?[]> ReadColumnAsObjectsAsync(
        ParquetRowGroupReader rowGroup,
        DataField field,
        int rowCount,
        CancellationToken ct)
    {
        // The switch covers int, long, float, double and bool; any other CLR type goes through the
        // string path.
        var clrType = field.ClrType;

        if (clrType == typeof(int))
        {
            return await ReadTypedAsObjectsAsync<int>(rowGroup, field, rowCount, ct);
        }
        else if (clrType == typeof(long))
        {
            return await ReadTypedAsObjectsAsync<long>(rowGroup, field, rowCount, ct);
        }
        else if (clrType == typeof(float))
        {
            return await ReadTypedAsObjectsAsync<float>(rowGroup, field, rowCount, ct);
        }
        else if (clrType == typeof(double))
        {
            return await ReadTypedAsObjectsAsync<double>(rowGroup, field, rowCount, ct);
        }
        else if (clrType == typeof(bool))
        {
            return await ReadTypedAsObjectsAsync<bool>(rowGroup, field, rowCount, ct);
        }
        else
        {
            // 文字列を含むデフォルトケース
            var sbuf = new string[rowCount];
            await rowGroup.ReadAsync(field, sbuf.AsMemory(), null, ct);
            // Each string is boxed into the common object array shape used by every column.
            return sbuf.Cast<object?>().ToArray();
        }
    }

    /// <summary>
    /// 指定された型 T で Parquet 列を object[] として読み込む（nullable / non-nullable 対応）
    /// </summary>
    private static async Task<object?[]> ReadTypedAsObjectsAsync<T>(
        ParquetRowGroupReader rowGroup,
        DataField field,
        int rowCount,
        CancellationToken ct)
        where T : struct
    {
        // Nullable columns are read into T? so that missing values survive; after boxing, a null
        // T? becomes a null object.
        if (field.IsNullable)
        {
            var buf = new T?[rowCount];
            await rowGroup.ReadAsync<T>(field, buf.AsMemory(), null, ct);
            return buf.Cast<object?>().ToArray();
        }
        else
        {
            // Non-nullable columns use a plain T array, so each entry becomes a boxed value and
            // never null.
            var nonNull = new T[rowCount];
            await rowGroup.ReadAsync<T>(field, nonNull.AsMemory(), null, ct);
            return nonNull.Cast<object?>().ToArray();
        }
    }

    /// <summary>
    /// object値をintに変換
    /// </summary>
    private int ConvertToInt(object? value)
    {
        if (value == null) return 0;

        if (value is int intValue)
            return intValue;

        // Other types go through their string form. A boxed long 20240101 parses to 20240101,
        // while a double 2.5 or the text "abc" fails to parse and falls through to 0.
        if (int.TryParse(value.ToString(), out var parsed))
            return parsed;

        return 0;
    }

    /// <summary>
    /// IAsyncDisposable実装（Stream はメソッド内で完結するため何もしない）
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Nothing is held between calls, so there is nothing to release.
        return ValueTask.CompletedTask;
    }
}
