/*
 * Reads user-filled CSV files for imported features in two steps. ReadPreviewAsync returns the
 * headers and the first rows so columns can be mapped. ReadRowsAsync then reads every row against
 * a CsvImportMapping built from that preview. Both open the file with shared access, sniff the
 * first 64 KiB to choose an encoding, rewind, and parse with CsvHelper using trimmed, non-empty
 * header names. ReadRowsAsync validates keys and values, rejects duplicate keys, and caps the
 * listed errors. It also compares file length and last write time before and after reading to
 * detect edits.
 */
using System.Globalization;
using System.Text;
using System.Text.Unicode;

using CsvHelper;
using CsvHelper.Configuration;

using GalreMex.Services.ModelConfig.Models;

using Serilog;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 持込特徴量のCSV（テンプレートに値を入れたもの）の読込。
/// 先頭数行のプレビューと、取込前の全行の読込・検証を行う。
/// </summary>
/// <remarks>
/// 文字コードは BOM があればそれに従い、無ければ UTF-8 として読めるかで UTF-8 / Shift_JIS を判別する
/// （テンプレートは BOM 付き UTF-8 で出力するが、Excel で保存し直すと Shift_JIS になることがある）。
/// 列名は前後の空白を除いて扱い、空の列名の列は無視する。
/// </remarks>
public class ImportedFeatureCsvReader
{
    /// <summary>検証エラーとして列挙する最大件数（超えた分は件数だけ示す）</summary>
    public const int MaxReportedErrors = 20;

    /// <summary>レースIDの桁数（年月日8 + 場2 + 回2 + 日2 + R2）</summary>
    private const int RaceIdLength = 16;

    /// <summary>血統登録番号の桁数</summary>
    private const int KettoNumLength = 10;

    /// <summary>文字コード判別に読む先頭のバイト数</summary>
    private const int SniffLength = 64 * 1024;

    /// <summary>
    /// The UTF-8 BOM is checked before the UTF-16 BOMs and before content sniffing.
    /// </summary>
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// The static constructor runs once before the class is first used, so both read methods can
    /// request code page 932.
    /// </summary>
    static ImportedFeatureCsvReader()
    {
        // Shift_JIS (code page 932) is only available after the code-page provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 先頭 <paramref name="maxRows"/> 行をプレビューとして読む。
    /// 列名の重複・CSVとして読めない行は <see cref="CsvPreviewResult.Errors"/> に入れる。
    /// </summary>
    public async Task<CsvPreviewResult> ReadPreviewAsync(string filePath, int maxRows, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("ファイルパスを指定してください。", nameof(filePath));
        // A maxRows of zero returns the headers with no rows.
        if (maxRows < 0)
            throw new ArgumentOutOfRangeException(nameof(maxRows));

        await using var stream = OpenRead(filePath);
        var encoding = await DetectEncodingAsync(stream, cancellationToken).ConfigureAwait(false);
        // Besides decoding with the sniffed encoding, BOM detection makes the reader skip the BOM,
        // so it does not end up in the first header name.
        using var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);
        using var csv = new CsvReader(reader, CreateConfiguration());

        var errors = new List<string>();
        var rows = new List<IReadOnlyDictionary<string, string>>();
        List<(string Name, int Index)> columns;
        try
        {
            // The first read loads the header line; false means the file has no lines at all.
            if (!await csv.ReadAsync().ConfigureAwait(false))
            {
                return new CsvPreviewResult { Errors = ["CSVが空です。テンプレートから作成してください。"] };
            }

            csv.ReadHeader();
            // Columns keep their original field index, so skipped blank-named columns do not shift
            // the indexes of later columns.
            columns = GetColumns(csv.HeaderRecord);
            if (columns.Count == 0)
            {
                return new CsvPreviewResult { Errors = ["CSVの1行目に列名がありません。テンプレートから作成してください。"] };
            }

            // Names are compared after trimming and ordinally, so "Value" and " Value " collide
            // while "value" and "Value" do not.
            foreach (var duplicate in columns.GroupBy(c => c.Name, StringComparer.Ordinal).Where(g => g.Count() > 1))
            {
                errors.Add($"列名 '{duplicate.Key}' が重複しています。列名を変えるか、不要な列を削除してください。");
            }

            // Rows are not read when headers are ambiguous, because a row dictionary keyed by name
            // could hold only one of them.
            if (errors.Count > 0)
            {
                return new CsvPreviewResult { Headers = columns.Select(c => c.Name).ToList(), Errors = errors };
            }

            // The count is checked before ReadAsync, so no record beyond maxRows is parsed.
            while (rows.Count < maxRows && await csv.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var (name, index) in columns)
                {
                    // A row shorter than the header yields empty strings for its missing fields.
                    row[name] = GetFieldOrEmpty(csv, index);
                }
                rows.Add(row);
            }
        }
        catch (CsvHelperException ex)
        {
            Log.Warning(ex, "[ImportedFeatureCsvReader] CSVプレビューの読み込みでCSV形式エラー");
            // Any parse error replaces the whole preview with one message; headers and rows read
            // so far are dropped.
            return new CsvPreviewResult { Errors = [FormatErrorMessage(ex)] };
        }

        return new CsvPreviewResult
        {
            Headers = columns.Select(c => c.Name).ToList(),
            Rows = rows,
            Errors = errors,
        };
    }

    /// <summary>
    /// 全行を読み、結合キーと値を検証して取込行にする。
    /// 値が空の行は取り込まない（値なしと同じ扱い）。キーの欠落・形式違い・重複、数値尺度で数値でない値はエラー。
    /// 読込中やプレビュー後にファイルが書き換えられていたら <see cref="CsvSourceChangedException"/>。
    /// </summary>
    public async Task<CsvReadResult> ReadRowsAsync(string filePath, CsvImportMapping mapping, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("ファイルパスを指定してください。", nameof(filePath));
        ArgumentNullException.ThrowIfNull(mapping);
        // A value column is required for every join kind.
        if (string.IsNullOrEmpty(mapping.ValueColumn))
            throw new ArgumentException("値の列を指定してください。", nameof(mapping));

        // RaceHorse needs both keys, Race only the race id, and Horse only the registration
        // number.
        var needsRaceId = mapping.JoinKind is ImportedFeatureJoinKind.Race or ImportedFeatureJoinKind.RaceHorse;
        var needsKettoNum = mapping.JoinKind is ImportedFeatureJoinKind.Horse or ImportedFeatureJoinKind.RaceHorse;
        if (needsRaceId && string.IsNullOrEmpty(mapping.RaceIdColumn))
            throw new ArgumentException("RaceId の列を指定してください。", nameof(mapping));
        if (needsKettoNum && string.IsNullOrEmpty(mapping.KettoNumColumn))
            throw new ArgumentException("KettoNum の列を指定してください。", nameof(mapping));

        // Only Interval and Ratio values are parsed; any other scale accepts any non-blank text.
        var isNumeric = mapping.Scale is ScaleType.Interval or ScaleType.Ratio;
        // The stamp is taken before the file is opened, so an edit during or after the read shows
        // up in the final comparison.
        var before = GetStamp(filePath);

        var errors = new List<string>();
        var errorCount = 0;
        // Every error is counted, but at most MaxReportedErrors messages are kept; with 25 errors,
        // 20 are listed and a summary adds "5 more".
        void AddError(string message)
        {
            errorCount++;
            if (errors.Count < MaxReportedErrors)
                errors.Add(message);
        }

        var rows = new List<ImportedFeatureRow>();
        // Key → first line number, so a duplicate can point at the line it collides with.
        var firstLineByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        await using (var stream = OpenRead(filePath))
        {
            var encoding = await DetectEncodingAsync(stream, cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);
            using var csv = new CsvReader(reader, CreateConfiguration());

            try
            {
                if (!await csv.ReadAsync().ConfigureAwait(false))
                {
                    return new CsvReadResult { Errors = ["CSVが空です。テンプレートから作成してください。"] };
                }

                csv.ReadHeader();
                var columns = GetColumns(csv.HeaderRecord);
                // The mapping was built from the preview's headers, so a column that is gone now
                // means the file was replaced after the preview.
                var valueIndex = FindColumn(columns, mapping.ValueColumn);
                // Column names must match the trimmed header names exactly (ordinal).
                var raceIdIndex = needsRaceId ? FindColumn(columns, mapping.RaceIdColumn!) : -1;
                var kettoNumIndex = needsKettoNum ? FindColumn(columns, mapping.KettoNumColumn!) : -1;
                if (valueIndex < 0 || (needsRaceId && raceIdIndex < 0) || (needsKettoNum && kettoNumIndex < 0))
                {
                    throw new CsvSourceChangedException(
                        "プレビューの後にファイルが変更され、必要な列が見つかりません。ファイルを選び直してください。");
                }

                while (await csv.ReadAsync().ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // This parser row counter is the number used in every message about this
                    // record and in the duplicate map.
                    var line = csv.Parser.Row;

                    // The value is trimmed, so a whitespace-only value counts as blank, and the
                    // stored RawValue is the trimmed text.
                    var value = GetFieldOrEmpty(csv, valueIndex).Trim();
                    if (value.Length == 0)
                    {
                        // A blank value means "no value" and is simply not imported, so the
                        // template's unfilled rows can stay in the file.
                        continue;
                    }

                    string? raceId = null;
                    string? kettoNum = null;
                    var rowValid = true;

                    // Both key checks and the value check run even after one fails, so a single
                    // row can produce several errors.
                    if (needsRaceId)
                    {
                        raceId = GetFieldOrEmpty(csv, raceIdIndex).Trim();
                        if (raceId.Length == 0)
                        {
                            AddError($"{line}行目: RaceId が空です。");
                            rowValid = false;
                        }
                        else if (!IsDigits(raceId, RaceIdLength))
                        {
                            // IsDigits requires exactly the given length of ASCII digits, so a
                            // 15-character id or one shown in exponent notation fails.
                            AddError($"{line}行目: RaceId '{raceId}' は{RaceIdLength}桁の数字ではありません（Excelで保存すると桁が失われることがあります）。");
                            rowValid = false;
                        }
                    }

                    if (needsKettoNum)
                    {
                        kettoNum = GetFieldOrEmpty(csv, kettoNumIndex).Trim();
                        if (kettoNum.Length == 0)
                        {
                            AddError($"{line}行目: KettoNum が空です。");
                            rowValid = false;
                        }
                        else if (!IsDigits(kettoNum, KettoNumLength))
                        {
                            AddError($"{line}行目: KettoNum '{kettoNum}' は{KettoNumLength}桁の数字ではありません。");
                            rowValid = false;
                        }
                    }

                    // Float style with the invariant culture accepts "1.5", "-2" and "1e3" but not
                    // "1,5"; NaN and infinities parse but are rejected by IsFinite. The parsed
                    // number is discarded, and the row keeps the text.
                    if (isNumeric
                        && (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                            || !double.IsFinite(parsed)))
                    {
                        AddError($"{line}行目: 値 '{value}' を数値として読み取れません（半角の数値で入力してください）。");
                        rowValid = false;
                    }

                    if (!rowValid)
                    {
                        continue;
                    }

                    // The key combines the join kind with whichever ids were read; the id not
                    // needed for this join kind stays null.
                    var key = ImportedFeatureLookup.BuildKey(mapping.JoinKind, raceId, kettoNum);
                    // Only the first occurrence of a key is kept; each later one is reported with
                    // the line of the first.
                    if (firstLineByKey.TryGetValue(key, out var firstLine))
                    {
                        AddError($"{line}行目: {DescribeKey(mapping.JoinKind, raceId, kettoNum)}が{firstLine}行目と重複しています。");
                        continue;
                    }
                    firstLineByKey[key] = line;

                    rows.Add(new ImportedFeatureRow
                    {
                        RawValue = value,
                        RaceId = raceId,
                        KettoNum = kettoNum,
                    });
                }
            }
            catch (CsvHelperException ex)
            {
                Log.Warning(ex, "[ImportedFeatureCsvReader] CSV全行の読み込みでCSV形式エラー");
                // A malformed record ends the loop; rows already collected are then discarded,
                // because the error count is no longer zero.
                AddError(FormatErrorMessage(ex));
            }
        }

        // A file rewritten while it was being read may mix old and new contents.
        if (GetStamp(filePath) != before)
        {
            throw new CsvSourceChangedException();
        }

        // With no errors and no rows, every value cell was blank, which is reported as an error.
        if (errorCount == 0 && rows.Count == 0)
        {
            AddError("値が入力された行がありません。「値」列に値を入力してください。");
        }

        if (errorCount > errors.Count)
        {
            errors.Add($"ほかに {errorCount - errors.Count} 件のエラーがあります。");
        }

        // Rows and errors never come back together: any error discards all rows.
        return errorCount > 0
            ? new CsvReadResult { Errors = errors }
            : new CsvReadResult { Rows = rows };
    }

    private static CsvConfiguration CreateConfiguration() => new(CultureInfo.InvariantCulture)
    {
        HasHeaderRecord = true,
        // Rows shorter than the header are read as empty fields instead of failing.
        MissingFieldFound = null,
        DetectColumnCountChanges = false,
    };

    /// <summary>
    /// Sharing read, write and delete lets the file stay open in other programs while it is read;
    /// edits are caught by the stamp comparison instead.
    /// </summary>
    private static FileStream OpenRead(string filePath)
        => new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 64 * 1024, useAsync: true);

    private static (long Length, DateTime LastWriteTimeUtc) GetStamp(string filePath)
    {
        var info = new FileInfo(filePath);
        // A missing file maps to (-1, MinValue), which differs from any stamp taken while the file
        // existed.
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : (-1, DateTime.MinValue);
    }

    /// <summary>
    /// 空でない列名とその位置。列名の前後の空白は除く。
    /// </summary>
    private static List<(string Name, int Index)> GetColumns(string[]? header)
    {
        var columns = new List<(string Name, int Index)>();
        if (header is null)
            return columns;
        for (var i = 0; i < header.Length; i++)
        {
            // Null header cells become empty names and are dropped with blank ones.
            var name = header[i]?.Trim() ?? string.Empty;
            if (name.Length > 0)
                columns.Add((name, i));
        }
        return columns;
    }

    private static int FindColumn(List<(string Name, int Index)> columns, string name)
    {
        foreach (var (columnName, index) in columns)
        {
            if (string.Equals(columnName, name, StringComparison.Ordinal))
                return index;
        }
        return -1;
    }

    private static string GetFieldOrEmpty(CsvReader csv, int index)
        => csv.TryGetField<string>(index, out var field) && field is not null ? field : string.Empty;

    private static bool IsDigits(string value, int length)
        => value.Length == length && value.All(char.IsAsciiDigit);

    /// <summary>
    /// The default arm covers RaceHorse, which names both ids.
    /// </summary>
    private static string DescribeKey(ImportedFeatureJoinKind joinKind, string? raceId, string? kettoNum) => joinKind switch
    {
        ImportedFeatureJoinKind.Horse => $"KettoNum '{kettoNum}'",
        ImportedFeatureJoinKind.Race => $"RaceId '{raceId}'",
        _ => $"RaceId '{raceId}' と KettoNum '{kettoNum}' の組",
    };

    private static string FormatErrorMessage(CsvHelperException ex)
    {
        // A known positive row number is added to the message; otherwise the message is generic.
        var row = ex.Context?.Parser?.Row;
        return row is > 0
            ? $"{row}行目をCSVとして読み取れません。引用符(\")の対応や区切りを確認してください。"
            : "CSVとして読み取れません。引用符(\")の対応や区切りを確認してください。";
    }

    /// <summary>
    /// BOM があればそれに従い、無ければ先頭を UTF-8 として読めるかで UTF-8 / Shift_JIS を判別する。
    /// 判別後はストリームを先頭に戻す。
    /// </summary>
    private static async Task<Encoding> DetectEncodingAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[SniffLength];
        // Requiring the full buffer size makes the read continue until 64 KiB or the end of the
        // stream, so fewer bytes means the whole file fits in the buffer.
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        // Rewinding lets the StreamReader start again at byte 0, BOM included.
        stream.Position = 0;

        return ChooseEncoding(buffer.AsSpan(0, read), reachedEnd: read < buffer.Length);
    }

    private static Encoding ChooseEncoding(ReadOnlySpan<byte> head, bool reachedEnd)
    {
        // Checks run in order: UTF-8 BOM, UTF-16 little-endian BOM, UTF-16 big-endian BOM, then
        // content.
        if (head.StartsWith(Utf8Bom))
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        if (head.StartsWith(stackalloc byte[] { 0xFF, 0xFE }))
            return Encoding.Unicode;
        if (head.StartsWith(stackalloc byte[] { 0xFE, 0xFF }))
            return Encoding.BigEndianUnicode;

        // An empty file is valid UTF-8 and so is read as UTF-8.
        if (IsValidUtf8(head, reachedEnd))
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        // Content that is not valid UTF-8 falls back to Shift_JIS with no further check.
        return Encoding.GetEncoding(932);
    }

    /// <summary>
    /// UTF-8 として正しいか。ファイルの途中までしか読んでいないときは、末尾で切れた多バイト文字を許す。
    /// </summary>
    private static bool IsValidUtf8(ReadOnlySpan<byte> bytes, bool reachedEnd)
    {
        if (Utf8.IsValid(bytes))
            return true;
        if (reachedEnd)
            return false;
        // A UTF-8 character is at most 4 bytes, so up to 3 trailing bytes can belong to a
        // character cut at the sniff boundary.
        for (var trim = 1; trim <= 3 && trim < bytes.Length; trim++)
        {
            // If the window ends two bytes into a three-byte character, dropping 2 bytes makes the
            // rest valid; at least one byte is always kept.
            if (Utf8.IsValid(bytes[..^trim]))
                return true;
        }
        return false;
    }
}
