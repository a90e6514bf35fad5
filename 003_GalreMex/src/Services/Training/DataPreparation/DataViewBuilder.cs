/*
 * Builds an ML.NET IDataView from DatasetRow objects by streaming them to a temporary CSV file and
 * reading it back with a TextLoader that has an explicit column schema. The first row fixes the
 * layout: its identifier and feature keys define the column order, and its identifier values
 * choose each identifier's DataKind. Every later row is written in that same order. For ranking
 * tasks, each distinct RaceId is mapped to a sequential uint GroupId while the rows are written.
 * The temp file path goes back through the out parameter and is not deleted here, because the
 * loaded view still reads from that file.
 */
using Microsoft.ML.Data;
using Serilog;
using Microsoft.ML;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GalreMex.Services.Training.DataPreparation;

/// <summary>
/// IDataView作成ロジック
/// </summary>
internal class DataViewBuilder
{
    /// <summary>
    /// 共通ロジック: 指定された行データから IDataView を作成する
    /// </summary>
    public IDataView CreateDataView(MLContext mlContext, IEnumerable<DatasetRow> rows, TaskType taskType, out string tempFilePath)
    {
        // 一時ファイルに書き込んで TextLoader で読み込む方が確実
        tempFilePath = Path.GetTempFileName();

        // Rankingの場合、RaceId（文字列）をuint型のGroupIdに変換
        var raceIdToGroupId = new Dictionary<string, uint>();
        // GroupIds start at 0 and are given in order of first appearance. For example, races A, A,
        // B, A get 0, 0, 1, 0. Rows of one race don't need to be adjacent to share an id.
        uint nextGroupId = 0;

        // These stay null until the first row sets them. That is why the arguments passed to
        // WriteDataRow carry null-forgiving operators.
        List<string>? identifierColumnNames = null;
        List<string>? featureColumnNames = null;
        List<TextLoader.Column>? columns = null;
        var rowIndex = 0;

        // ストリーミングで一時ファイルへ書き込む（全行を一度に文字列結合しない、メモリ急増回避）
        using (var streamWriter = new StreamWriter(tempFilePath, false, Encoding.UTF8))
        {
            foreach (var row in rows)
            {
                // 最初の行から列名を決定
                if (rowIndex == 0)
                {
                    // The first row's key order becomes the column order for the whole file. Later
                    // rows are looked up by name, so their own key order doesn't matter, but keys
                    // the first row lacks are never written.
                    identifierColumnNames = row.Identifiers.Keys.ToList();
                    featureColumnNames = row.Features.Keys.ToList();

                    // TextLoader.Columns を明示的に構築する
                    columns = BuildTextLoaderColumns(identifierColumnNames, featureColumnNames, taskType, row);

                    // ヘッダーを即座に書き込む
                    WriteHeader(streamWriter, identifierColumnNames, featureColumnNames, taskType);
                }

                WriteDataRow(streamWriter, row, taskType,
                    identifierColumnNames!, featureColumnNames!,
                    raceIdToGroupId, ref nextGroupId);
                rowIndex++;
            }
            // using ブロック終了時 Dispose が確実に呼ばれ、ファイルが閉じられる
        }

        // Emptiness is known only after enumeration. So on empty input the temp file has already
        // been created and reported through the out parameter when this throws.
        if (rowIndex == 0)
        {
            throw new ArgumentException("rows cannot be empty");
        }

        // TextLoaderを使ってIDataViewを作成
        var textLoader = mlContext.Data.LoadFromTextFile(tempFilePath, new TextLoader.Options
        {
            HasHeader = true,
            Separators = new[] { ',' },
            Columns = columns!.ToArray()
        });

        // Rankingタスクの場合、RaceIdはuint型のGroupIdに変換済み（CSV書き込み段階で変換）
        if (taskType == TaskType.Ranking)
        {
            // The group count equals the number of distinct RaceIds written.
            Log.Information("[DataViewBuilder] Rankingタスク: {GroupCount}グループのデータを作成", raceIdToGroupId.Count);
        }

        // The loader reads the file when the view is consumed, so the temp file must stay on disk
        // for as long as the view is used.
        return textLoader;
    }

    /// <summary>
    /// 共通ロジック: ヘッダー行を StreamWriter に書き込む
    /// </summary>
    private void WriteHeader(StreamWriter writer, List<string> identifierColumns, List<string> featureColumns, TaskType taskType)
    {
        // This order must match WriteDataRow and BuildTextLoaderColumns exactly: RaceId, GroupId
        // (ranking only), other identifiers, features, then Label.
        var headers = new List<string>();
        headers.Add("RaceId");
        if (taskType == TaskType.Ranking)
        {
            headers.Add("GroupId");
        }
        // RaceId is skipped here because it is always written first, taken from row.RaceId.
        headers.AddRange(identifierColumns.Where(c => c != "RaceId"));
        headers.AddRange(featureColumns);
        headers.Add("Label");
        writer.WriteLine(string.Join(",", headers));
    }

    /// <summary>
    /// 共通ロジック: データ行を StreamWriter に1行分書き込む
    /// </summary>
    private void WriteDataRow(StreamWriter writer, DatasetRow row, TaskType taskType,
        List<string> identifierColumns, List<string> featureColumns,
        Dictionary<string, uint> raceIdToGroupId, ref uint nextGroupId)
    {
        var values = new List<string>();

        // RaceIdを追加
        values.Add(EscapeCsvValue(row.RaceId));

        // Rankingタスクの場合、RaceIdをuint型のGroupIdに変換
        if (taskType == TaskType.Ranking)
        {
            // The dictionary and the ref counter persist across calls, so one race keeps one
            // GroupId for the whole file.
            if (!raceIdToGroupId.TryGetValue(row.RaceId, out var groupId))
            {
                groupId = nextGroupId++;
                raceIdToGroupId[row.RaceId] = groupId;
            }
            values.Add(groupId.ToString());
        }

        // 識別子カラムを追加（型を適切に保持）
        foreach (var colName in identifierColumns.Where(c => c != "RaceId"))
        {
            // A missing identifier yields null, which FormatCsvValue writes as "0".
            var value = row.Identifiers.GetValueOrDefault(colName);
            values.Add(FormatCsvValue(value));
        }

        // 特徴量カラムを追加
        foreach (var colName in featureColumns)
        {
            // Features use the strict conversion. A missing feature becomes 0, while an
            // unparseable string aborts the whole build with InvalidDataException.
            var value = DataTypeConverter.ConvertToDouble(row.Features.GetValueOrDefault(colName));
            // The cast to float matches the Single column type. Invariant culture keeps "." as the
            // decimal mark, so a comma decimal separator can't split the field.
            values.Add(((float)value).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // Targetを追加（Bool型の場合はbool値として出力）
        var targetValue = (float)DataTypeConverter.ConvertToDouble(row.Target);
        // Binary labels are thresholded at 0.5, e.g. target 1 gives "True" and 0 gives "False".
        // Other tasks write the numeric value.
        var labelStr = taskType == TaskType.BinaryClassification
            ? (targetValue >= 0.5f ? "True" : "False")
            : targetValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        values.Add(labelStr);

        writer.WriteLine(string.Join(",", values));
    }

    /// <summary>
    /// 共通ロジック: 識別子カラムのDataKindを判定
    /// </summary>
    private DataKind GetIdentifierDataKind(string columnName, object? sampleValue)
    {
        // Name rules are checked before the sample value and match substrings case-insensitively.
        // Any name containing "odds" is read as Single even when its sample is a string.
        var lowerName = columnName.ToLowerInvariant();

        // KettoNum、RaceId、レースIDなどは文字列として扱う
        if (lowerName.Contains("kettonum") || lowerName.Contains("血統登録番号") ||
            lowerName.Contains("raceid") || lowerName.Contains("レースid"))
        {
            return DataKind.String;
        }

        // オッズ関連は数値として扱う
        if (lowerName.Contains("odds") || lowerName.Contains("オッズ"))
        {
            return DataKind.Single;
        }

        // サンプル値から型を判定
        switch (sampleValue)
        {
            case int _:
                return DataKind.Int32;
            case System.Int64 _:
                return DataKind.Int64;
            case float _:
            case double _:
            case decimal _:
                return DataKind.Single;
            case string _:
                return DataKind.String;
            // A null or other-typed sample also falls here. So a column whose first-row value is
            // missing is read as Int32, even if later rows hold decimals.
            default:
                return DataKind.Int32; // デフォルトは整数
        }
    }

    /// <summary>
    /// 共通ロジック: CSV値をフォーマットする
    /// </summary>
    private string FormatCsvValue(object? value)
    {
        // Null becomes "0" to match the numeric default used for missing identifiers.
        if (value == null)
            return "0";

        switch (value)
        {
            case int intValue:
                return intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case System.Int64 longValue:
                return longValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case float floatValue:
                return floatValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case double doubleValue:
                return doubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case decimal decimalValue:
                // Decimal is narrowed to float, consistent with the Single kind that
                // GetIdentifierDataKind assigns to it.
                return ((float)decimalValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
            case string strValue:
                return EscapeCsvValue(strValue);
            default:
                return value.ToString() ?? "0";
        }
    }

    /// <summary>
    /// 共通ロジック: CSV値をエスケープする
    /// </summary>
    private string EscapeCsvValue(string value)
    {
        // Null and empty both give an empty field.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // カンマ、ダブルクォート、改行が含まれている場合はダブルクォートで囲む
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
        {
            // Embedded quotes are doubled, e.g. a"b is written as "a""b".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }

    /// <summary>
    /// 共通ロジック: TextLoader.Columns を明示的に構築する（全特徴量をSingle型として扱う）
    /// </summary>
    private List<TextLoader.Column> BuildTextLoaderColumns(List<string> identifierColumns, List<string> featureColumns, TaskType taskType, DatasetRow sampleRow)
    {
        // TextLoader maps columns by index, not by header name, so columnIndex must advance in
        // exactly the same order the header and data rows use.
        var columnIndex = 0;
        var columns = new List<TextLoader.Column>();

        // RaceId（内部用のみ、DataKind.Stringで読み込む）
        columns.Add(new TextLoader.Column(
            name: "RaceId",
            dataKind: DataKind.String,
            index: columnIndex++
        ));

        // Rankingタスクの場合はGroupIdを追加（UInt32型）
        if (taskType == TaskType.Ranking)
        {
            columns.Add(new TextLoader.Column(
                name: "GroupId",
                dataKind: DataKind.UInt32,
                index: columnIndex++
            ));
        }

        // 識別子カラム（RaceId以外）
        foreach (var colName in identifierColumns)
        {
            if (colName == "RaceId")
                continue;

            // Types come only from the first row's values. Later rows never influence the schema.
            var identifierDataKind = GetIdentifierDataKind(colName, sampleRow.Identifiers.GetValueOrDefault(colName));
            columns.Add(new TextLoader.Column(
                name: colName,
                dataKind: identifierDataKind,
                index: columnIndex++
            ));
        }

        // 特徴量カラム（全てSingle型として扱う）
        foreach (var colName in featureColumns)
        {
            columns.Add(new TextLoader.Column(
                name: colName,
                dataKind: DataKind.Single,
                index: columnIndex++
            ));
        }

        // Targetカラム（BinaryClassificationの場合はBoolean型、それ以外はSingle型）
        var labelDataKind = taskType == TaskType.BinaryClassification
            ? DataKind.Boolean
            : DataKind.Single;
        // Label takes the final index without incrementing. For example, a ranking task with 2
        // other identifiers and 10 features gives RaceId 0, GroupId 1, identifiers 2–3, features
        // 4–13 and Label 14.
        columns.Add(new TextLoader.Column(
            name: "Label",
            dataKind: labelDataKind,
            index: columnIndex
        ));

        return columns;
    }
}
