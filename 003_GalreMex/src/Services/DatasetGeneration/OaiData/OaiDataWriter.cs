/*
 * Writes dataset rows to one .oaidata file in three steps that must run in order. InitializeAsync
 * fixes the column list from the metadata and opens a tagged binary spill file in the temp folder.
 * Each WriteRowAsync appends one tagged value per column and records the types, nulls and distinct
 * values each column has seen. FinalizeAsync replays the spill into Parquet row groups using the
 * types decided from those records and updates the metadata. It then streams the header, the JSON
 * and the Parquet data into a ".writing" file, which is moved over the target. DisposeAsync
 * removes any temporary files that remain.
 */
using System.Globalization;
using System.Text;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using Newtonsoft.Json;
using Parquet;
using Parquet.Schema;
using Serilog;

namespace GalreMex.Services.DatasetGeneration.OaiData;

/// <summary>
/// 学習データを .oaidata ファイル（32バイトのヘッダー + メタデータJSON + Parquet）に書き出すライター。
/// </summary>
/// <remarks>
/// 行は <see cref="WriteRowAsync"/> で1行ずつ受け取り、メモリに溜めずに一時ファイルへ退避する。
/// 列の型（int / long / double / bool / string）と全行欠損の列は全行を見るまで決まらないため、
/// <see cref="FinalizeAsync"/> で一時ファイルを読み直して Parquet を組み立て、メタデータ（件数・列情報・
/// 除外列）を確定してから本体のファイルを書く。本体は一時名で書いてから置き換えるため、途中で失敗しても
/// 書きかけの .oaidata は残らない。
/// 列は RaceId, RaceDate, 識別子, 分析データ, Target の順に並べる（<see cref="OaiDataReader"/> がこの名前で読む）。
/// </remarks>
public sealed class OaiDataWriter : IAsyncDisposable
{
    /// <summary>Parquet の1行グループに入れる行数</summary>
    public const int RowGroupSize = 50_000;

    /// <summary>カーディナリティを数える上限。超えた列は <see cref="OaiColumnInfo.UniqueValueCount"/> を null にする</summary>
    private const int MaxTrackedUniqueValues = 10_000;

    /// <summary>
    /// BuildColumns reserves these names first, so an identifier or analysis column with the same
    /// name is skipped.
    /// </summary>
    private const string RaceIdColumn = "RaceId";
    private const string RaceDateColumn = "RaceDate";
    private const string TargetColumn = "Target";

    /// <summary>
    /// One byte is written before each spilled value; ReadValue depends on these tags and the fixed
    /// payload for each tag to walk the spill back in step.
    /// </summary>
    private enum ValueTag : byte
    {
        Null,
        Int,
        Long,
        Double,
        Bool,
        String,
    }

    /// <summary>
    /// Tells GetValue where to read a column's value, and decides which columns FinalizeAsync may
    /// drop when they hold only nulls.
    /// </summary>
    private enum ColumnSource
    {
        RaceId,
        RaceDate,
        Identifier,
        Feature,
        Target,
    }

    private sealed class ColumnState
    {
        public ColumnState(string name, ColumnSource source)
        {
            Name = name;
            Source = source;
        }

        public string Name { get; }
        public ColumnSource Source { get; }
        public bool SawInt { get; set; }
        public bool SawLong { get; set; }
        public bool SawDouble { get; set; }
        public bool SawBool { get; set; }
        public bool SawString { get; set; }
        public bool SawNull { get; set; }
        public long NonNullCount { get; set; }

        /// <summary>異なる値の集合。上限を超えたら null にして数えるのをやめる</summary>
        public HashSet<object>? UniqueValues { get; set; } = new();

        public bool IsAllNull => NonNullCount == 0;

        /// <summary>
        /// Any string, or a bool mixed with a number, gives a string column; otherwise the widest
        /// number seen wins, in the order double, long, int. For example, ints followed by one
        /// double give a double column. A column that holds only nulls becomes string.
        /// </summary>
        public Type ClrType =>
            SawString || (SawBool && (SawInt || SawLong || SawDouble)) ? typeof(string)
            : SawBool ? typeof(bool)
            : SawDouble ? typeof(double)
            : SawLong ? typeof(long)
            : SawInt ? typeof(int)
            : typeof(string);

        public string DataTypeName =>
            ClrType == typeof(int) ? "int"
            : ClrType == typeof(long) ? "long"
            : ClrType == typeof(double) ? "double"
            : ClrType == typeof(bool) ? "bool"
            : "string";
    }

    /// <summary>
    /// The order is set once by BuildColumns and is the order of values in the spill; WriteRowAsync
    /// and WriteParquetAsync both walk this list.
    /// </summary>
    private readonly List<ColumnState> _columns = new();
    private string? _outputPath;
    private OaiDataMetadata? _metadata;
    private Func<string, ScaleType?>? _scaleTypeLookup;
    private string? _spillPath;
    private FileStream? _spillStream;
    private BinaryWriter? _spillWriter;
    private string? _parquetTempPath;
    private string? _outputTempPath;
    private int _rowCount;
    private bool _finalized;

    /// <summary>
    /// 書き出し先とメタデータを設定し、行の受け付けを始める。
    /// メタデータは <see cref="FinalizeAsync"/> の時点の内容で書き出す（それまでの変更も反映される）。
    /// </summary>
    /// <param name="outputPath">書き出す .oaidata のパス</param>
    /// <param name="metadata">埋め込むメタデータ（列構成を含む）</param>
    /// <param name="scaleTypeLookup">列名から尺度を引く関数（見つからなければ null。値の型から推定する）</param>
    public Task InitializeAsync(
        string outputPath,
        OaiDataMetadata metadata,
        Func<string, ScaleType?>? scaleTypeLookup = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("出力先のパスを指定してください。", nameof(outputPath));
        ArgumentNullException.ThrowIfNull(metadata);
        // A second InitializeAsync call, whether before or after finalizing, is rejected.
        if (_spillWriter is not null || _finalized)
            throw new InvalidOperationException("OaiDataWriter は初期化済みです。");

        // The full path is stored because the ".writing" file and the final Move are both derived
        // from it.
        _outputPath = Path.GetFullPath(outputPath);
        _metadata = metadata;
        _scaleTypeLookup = scaleTypeLookup;

        var directory = Path.GetDirectoryName(_outputPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Null Columns gives only RaceId, RaceDate and Target.
        BuildColumns(metadata.Columns ?? new ColumnConfig());

        // A new Guid-based name with CreateNew means an existing file is never reused; ReadWrite
        // lets WriteParquetAsync rewind and read the same stream.
        _spillPath = Path.Combine(Path.GetTempPath(), $"galremex_oaidata_{Guid.NewGuid():N}.rows");
        _spillStream = new FileStream(_spillPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 16);
        // leaveOpen keeps _spillStream usable after FinalizeAsync disposes this writer.
        _spillWriter = new BinaryWriter(_spillStream, Encoding.UTF8, leaveOpen: true);

        Log.Debug("[OaiDataWriter] 初期化: Columns={ColumnCount}, Spill={SpillPath}", _columns.Count, _spillPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 1行を受け取る（一時ファイルへ退避する）。
    /// </summary>
    public Task WriteRowAsync(DatasetRow row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        var writer = _spillWriter ?? throw new InvalidOperationException("InitializeAsync を先に呼んでください。");
        // Cancellation is checked before any value of the row is written, so a cancelled call adds
        // no partial row to the spill.
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var column in _columns)
        {
            // Every row writes exactly one value for each column, in _columns order, including
            // columns that FinalizeAsync later drops.
            WriteValue(writer, column, GetValue(row, column));
        }
        _rowCount++;
        return Task.CompletedTask;
    }

    /// <summary>
    /// 受け取った行から Parquet を組み立て、メタデータを確定して .oaidata を書き出す。
    /// 全行が欠損の分析データ列は出力とメタデータの列構成から除き、<see cref="OaiDataMetadata.ExcludedAllNullColumns"/> に記録する。
    /// </summary>
    public async Task<OaiDataWriteResult> FinalizeAsync(CancellationToken cancellationToken = default)
    {
        var metadata = _metadata ?? throw new InvalidOperationException("InitializeAsync を先に呼んでください。");
        if (_finalized)
            throw new InvalidOperationException("OaiDataWriter は書き出し済みです。");

        // Flushing pushes buffered bytes into the stream before it is rewound. Once the writer is
        // set to null, later WriteRowAsync calls throw.
        _spillWriter!.Flush();
        _spillWriter.Dispose();
        _spillWriter = null;

        // Analysis columns with no value at all are dropped; identifiers stay so every dataset
        // carries the same keys.
        var excluded = _columns
            .Where(c => c.Source == ColumnSource.Feature && c.IsAllNull)
            .Select(c => c.Name)
            .ToList();
        // A Target column with only nulls is also dropped but is not listed as excluded; RaceId,
        // RaceDate and identifiers are kept even when every value is null.
        var kept = _columns
            .Where(c => !(c.Source == ColumnSource.Feature && c.IsAllNull)
                        && !(c.Source == ColumnSource.Target && c.IsAllNull))
            .ToList();

        // The metadata is completed before it is serialized, so the header's MetadataSize matches
        // the JSON that is written.
        UpdateMetadata(metadata, kept, excluded);

        // Fields are keyed by ColumnState instance; WriteParquetAsync uses a failed lookup to skip
        // dropped columns. Every field is nullable.
        var fields = kept.ToDictionary(c => c, c => new DataField(c.Name, c.ClrType, true));
        var schema = new ParquetSchema(kept.Select(c => (Field)fields[c]).ToArray());

        _parquetTempPath = Path.Combine(Path.GetTempPath(), $"galremex_oaidata_{Guid.NewGuid():N}.parquet");
        // The full Parquet data is built in its own temp file and copied in after the header and
        // metadata.
        await WriteParquetAsync(schema, fields, cancellationToken).ConfigureAwait(false);

        _outputTempPath = _outputPath + ".writing";
        var metadataBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(metadata, Formatting.None));
        // MetadataSize tells a reader where the JSON ends and the Parquet data starts after the
        // header.
        var header = new OaiDataHeader
        {
            Magic = OaiDataFormat.Magic,
            Version = OaiDataFormat.CurrentVersion,
            Flags = OaiDataFormat.Flags.None,
            MetadataSize = (uint)metadataBytes.Length,
        };

        // The using block closes the ".writing" file before File.Move, which needs the handle to
        // be released.
        await using (var output = new FileStream(_outputTempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
        {
            await output.WriteAsync(header.ToBytes(), cancellationToken).ConfigureAwait(false);
            await output.WriteAsync(metadataBytes, cancellationToken).ConfigureAwait(false);
            await using (var parquet = new FileStream(_parquetTempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true))
            {
                await parquet.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // The existing output is replaced only after the complete file is written. Clearing
        // _outputTempPath stops DisposeAsync from deleting the moved file.
        File.Move(_outputTempPath, _outputPath!, overwrite: true);
        _outputTempPath = null;
        _finalized = true;
        DeleteTemporaryFiles();

        var fileSize = new FileInfo(_outputPath!).Length;
        Log.Information(
            "[OaiDataWriter] 書き出し完了: Rows={Rows}, Columns={Columns}, Excluded={Excluded}, Size={Size}",
            _rowCount, kept.Count, excluded.Count, fileSize);

        return new OaiDataWriteResult
        {
            FilePath = _outputPath!,
            RecordCount = _rowCount,
            FileSize = fileSize,
            ExcludedColumns = excluded,
        };
    }

    /// <summary>
    /// 一時ファイルを消す。書き出し前に破棄した場合、.oaidata は作られない。
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Before FinalizeAsync this removes the spill, the Parquet temp file and any partial
        // ".writing" file. After a successful finalize those paths are already cleared.
        _spillWriter?.Dispose();
        _spillWriter = null;
        DeleteTemporaryFiles();
        if (_outputTempPath is not null)
        {
            TryDelete(_outputTempPath);
            _outputTempPath = null;
        }
        return ValueTask.CompletedTask;
    }

    private void BuildColumns(ColumnConfig columns)
    {
        // An ordinal set removes duplicates across all sources; the first occurrence wins, and
        // null or empty names are skipped.
        var names = new HashSet<string>(StringComparer.Ordinal) { RaceIdColumn, RaceDateColumn };
        _columns.Add(new ColumnState(RaceIdColumn, ColumnSource.RaceId));
        _columns.Add(new ColumnState(RaceDateColumn, ColumnSource.RaceDate));

        foreach (var name in columns.Identifiers ?? [])
        {
            if (!string.IsNullOrEmpty(name) && names.Add(name))
                _columns.Add(new ColumnState(name, ColumnSource.Identifier));
        }

        // A column listed both as identifier and analysis data is written once; the reader copies
        // the identifier value into the features.
        foreach (var name in columns.AnalysisData ?? [])
        {
            if (!string.IsNullOrEmpty(name) && names.Add(name))
                _columns.Add(new ColumnState(name, ColumnSource.Feature));
        }

        // Target is added last unless an earlier column already took the name, so a kept Target is
        // the last Parquet column.
        if (names.Add(TargetColumn))
            _columns.Add(new ColumnState(TargetColumn, ColumnSource.Target));
    }

    /// <summary>
    /// Identifier columns fall back to Features and feature columns fall back to Identifiers, so a
    /// value in either dictionary is found. A value missing from both is written as null.
    /// </summary>
    private static object? GetValue(DatasetRow row, ColumnState column)
    {
        switch (column.Source)
        {
            case ColumnSource.RaceId:
                return row.RaceId;
            case ColumnSource.RaceDate:
                return row.RaceDate;
            case ColumnSource.Target:
                return row.Target;
            case ColumnSource.Identifier:
                if (row.Identifiers.TryGetValue(column.Name, out var identifier))
                    return identifier;
                return row.Features.TryGetValue(column.Name, out var featureAsIdentifier) ? featureAsIdentifier : null;
            default:
                if (row.Features.TryGetValue(column.Name, out var feature))
                    return feature;
                return row.Identifiers.TryGetValue(column.Name, out var identifierAsFeature) ? identifierAsFeature : null;
        }
    }

    /// <summary>
    /// Small integer types widen to Int, and uint goes to Long; float, decimal and ulong are stored
    /// as Double. Anything else, including enums and DateTime, is stored as invariant-culture text.
    /// </summary>
    private static void WriteValue(BinaryWriter writer, ColumnState column, object? value)
    {
        switch (value)
        {
            case null:
            case DBNull:
                writer.Write((byte)ValueTag.Null);
                // Nulls do not raise NonNullCount, so a column that receives only nulls reports
                // IsAllNull.
                column.SawNull = true;
                return;
            case int or short or byte or sbyte or ushort:
            {
                var v = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                writer.Write((byte)ValueTag.Int);
                writer.Write(v);
                column.SawInt = true;
                Track(column, v);
                return;
            }
            case long or uint:
            {
                var v = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                writer.Write((byte)ValueTag.Long);
                writer.Write(v);
                column.SawLong = true;
                Track(column, v);
                return;
            }
            case double or float or decimal or ulong:
            {
                var v = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                writer.Write((byte)ValueTag.Double);
                writer.Write(v);
                column.SawDouble = true;
                Track(column, v);
                return;
            }
            case bool b:
                writer.Write((byte)ValueTag.Bool);
                writer.Write(b);
                column.SawBool = true;
                Track(column, b);
                return;
            default:
            {
                // If Convert.ToString returns null, an empty string is stored instead.
                var s = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                writer.Write((byte)ValueTag.String);
                writer.Write(s);
                column.SawString = true;
                Track(column, s);
                return;
            }
        }
    }

    /// <summary>
    /// Counts non-null values and collects distinct values; once the set grows past
    /// MaxTrackedUniqueValues it is discarded. After that, only NonNullCount keeps changing.
    /// </summary>
    private static void Track(ColumnState column, object value)
    {
        column.NonNullCount++;
        var unique = column.UniqueValues;
        if (unique is null)
            return;
        // Numbers are compared as double so 1 and 1.0 count as the same value.
        var key = value switch
        {
            int i => (object)(double)i,
            long l => (double)l,
            _ => value,
        };
        // For example, the 10,001st distinct value sets UniqueValues to null, so the metadata's
        // UniqueValueCount becomes null.
        if (unique.Add(key) && unique.Count > MaxTrackedUniqueValues)
            column.UniqueValues = null;
    }

    /// <summary>
    /// Rebuilds the metadata's column lists without the excluded names, sets the row count and
    /// builds one OaiColumnInfo for each kept non-Target column.
    /// </summary>
    private void UpdateMetadata(OaiDataMetadata metadata, List<ColumnState> kept, List<string> excluded)
    {
        var source = metadata.Columns ?? new ColumnConfig();
        var excludedSet = new HashSet<string>(excluded, StringComparer.Ordinal);
        // A fresh ColumnConfig is stored so the caller's config, which the metadata may share,
        // keeps its own column lists.
        metadata.Columns = new ColumnConfig
        {
            Identifiers = new List<string>(source.Identifiers ?? []),
            AnalysisData = (source.AnalysisData ?? []).Where(c => !excludedSet.Contains(c)).ToList(),
            Excluded = new List<string>(source.Excluded ?? []),
        };
        metadata.RecordCount = _rowCount;
        metadata.ExcludedAllNullColumns = excluded;

        var infos = new List<OaiColumnInfo>();
        // Index is the position in kept, which is also the Parquet field position, because the
        // schema is built from kept in the same order.
        for (var index = 0; index < kept.Count; index++)
        {
            var column = kept[index];
            if (column.Source == ColumnSource.Target)
                continue;
            infos.Add(new OaiColumnInfo
            {
                Name = column.Name,
                DataType = column.DataTypeName,
                Role = column.Source == ColumnSource.Feature ? ColumnRole.Feature : ColumnRole.Identifier,
                ScaleType = _scaleTypeLookup?.Invoke(column.Name) ?? InferScale(column),
                IsNullable = column.SawNull,
                UniqueValueCount = column.UniqueValues?.Count,
                Index = index,
            });
        }
        metadata.ColumnInfos = infos;
    }

    /// <summary>尺度が分からない列は、文字列・真偽値なら名義、数値なら比率とみなす。</summary>
    private static ScaleType InferScale(ColumnState column)
        => column.ClrType == typeof(string) || column.ClrType == typeof(bool) ? ScaleType.Nominal : ScaleType.Ratio;

    private async Task WriteParquetAsync(
        ParquetSchema schema,
        Dictionary<ColumnState, DataField> fields,
        CancellationToken cancellationToken)
    {
        await using var parquetStream = new FileStream(_parquetTempPath!, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16);
        await using var writer = await ParquetWriter.CreateAsync(schema, parquetStream, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The spill is rewound and read row by row and column by column over all _columns,
        // matching the order in which it was written.
        _spillStream!.Position = 0;
        using var reader = new BinaryReader(_spillStream, Encoding.UTF8, leaveOpen: true);

        // The do-while writes one row group even when _rowCount is 0. As an example, 120,000 rows
        // give groups of 50,000, 50,000 and 20,000.
        var remaining = _rowCount;
        // An empty dataset still gets one empty row group, so the file has a readable schema.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = Math.Min(RowGroupSize, remaining);
            // One buffer is made for each column, including dropped ones, and sized to this
            // group's row count.
            var buffers = _columns.Select(_ => new object?[count]).ToArray();
            for (var row = 0; row < count; row++)
            {
                for (var c = 0; c < _columns.Count; c++)
                {
                    buffers[c][row] = ReadValue(reader);
                }
            }

            using (var rowGroup = writer.CreateRowGroup())
            {
                for (var c = 0; c < _columns.Count; c++)
                {
                    var column = _columns[c];
                    // A dropped column's values are still read from the spill to keep later values
                    // aligned, but they are not written.
                    if (!fields.TryGetValue(column, out var field))
                        continue;
                    await WriteColumnAsync(rowGroup, field, column.ClrType, buffers[c], cancellationToken).ConfigureAwait(false);
                }
            }

            remaining -= count;
        }
        while (remaining > 0);
    }

    private static object? ReadValue(BinaryReader reader)
    {
        // An unknown tag means the read position is out of step with the written layout, so an
        // InvalidDataException is thrown.
        var tag = (ValueTag)reader.ReadByte();
        return tag switch
        {
            ValueTag.Null => null,
            ValueTag.Int => reader.ReadInt32(),
            ValueTag.Long => reader.ReadInt64(),
            ValueTag.Double => reader.ReadDouble(),
            ValueTag.Bool => reader.ReadBoolean(),
            ValueTag.String => reader.ReadString(),
            _ => throw new InvalidDataException($"一時ファイルの値の種類が不正です: {tag}"),
        };
    }

    /// <summary>
    /// Converts each buffered value to the column's resolved type; for example, a spilled Int in a
    /// long column widens through Convert.ToInt64.
    /// </summary>
    private static async Task WriteColumnAsync(
        ParquetRowGroupWriter rowGroup,
        DataField field,
        Type clrType,
        object?[] values,
        CancellationToken cancellationToken)
    {
        if (clrType == typeof(int))
        {
            var data = values.Select(v => v is null ? (int?)null : Convert.ToInt32(v, CultureInfo.InvariantCulture)).ToArray();
            await rowGroup.WriteAsync<int>(field, data.AsMemory(), null, null, cancellationToken).ConfigureAwait(false);
        }
        else if (clrType == typeof(long))
        {
            var data = values.Select(v => v is null ? (long?)null : Convert.ToInt64(v, CultureInfo.InvariantCulture)).ToArray();
            await rowGroup.WriteAsync<long>(field, data.AsMemory(), null, null, cancellationToken).ConfigureAwait(false);
        }
        else if (clrType == typeof(double))
        {
            var data = values.Select(v => v is null ? (double?)null : Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();
            await rowGroup.WriteAsync<double>(field, data.AsMemory(), null, null, cancellationToken).ConfigureAwait(false);
        }
        else if (clrType == typeof(bool))
        {
            // A bool column holds only bools or nulls, because a bool mixed with any number or
            // string makes the column string.
            var data = values.Select(v => v is null ? (bool?)null : (bool)v).ToArray();
            await rowGroup.WriteAsync<bool>(field, data.AsMemory(), null, null, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Mixed values become invariant text; doubles use "R", and true becomes "True".
            var data = values.Select(ToText).ToArray();
            await rowGroup.WriteAsync(field, data!, null).ConfigureAwait(false);
        }
    }

    private static string? ToText(object? value) => value switch
    {
        null => null,
        string s => s,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "True" : "False",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// The spill stream is closed before its file is deleted, and each path is cleared so that a
    /// second call does nothing.
    /// </summary>
    private void DeleteTemporaryFiles()
    {
        if (_spillStream is not null)
        {
            _spillStream.Dispose();
            _spillStream = null;
        }
        if (_spillPath is not null)
        {
            TryDelete(_spillPath);
            _spillPath = null;
        }
        if (_parquetTempPath is not null)
        {
            TryDelete(_parquetTempPath);
            _parquetTempPath = null;
        }
    }

    /// <summary>
    /// Errors are logged as warnings with only the file name and are not rethrown, so a temp file
    /// that cannot be deleted does not make FinalizeAsync or DisposeAsync fail.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OaiDataWriter] 一時ファイルを削除できませんでした: {Path}", Path.GetFileName(path));
        }
    }
}
