/*
 * Keeps one transformer per input column, plus the output column names each transformer produces,
 * and uses them to turn a row of raw values into a flat dictionary of names to doubles.
 * Transformers are registered first. Then FitAll or FitAllWithTarget learns statistics from
 * training columns, or SetAllStats restores saved ones. Each of these three records output names
 * and rejects any output name shared by two columns. TransformRow relies on those recorded names,
 * so it must run only after names exist for every registered column that appears in the row.
 */
using System.Globalization;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.DatasetGeneration.Transformation.Transformers;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation;

/// <summary>
/// 変換パイプライン全体を管理するコンテキスト。
/// train時にFitAll()を呼んで統計・辞書を学習、serve時にTransformRow()で単一行を変換する。
/// </summary>
public class TransformationContext
{
    // カラム名 → Transformer のマッピング
    private readonly Dictionary<string, ITransformer> _transformers = new();
    // カラム名 → 変換後の出力カラム名リスト
    private readonly Dictionary<string, string[]> _outputColumnNames = new();

    /// <summary>
    /// カラムに Transformer を登録する
    /// </summary>
    /// <param name="columnName">入力カラム名</param>
    /// <param name="transformer">変換器</param>
    public void RegisterTransformer(string columnName, ITransformer transformer)
    {
        // Registering an existing name replaces the transformer silently, but the output names
        // recorded for the old one stay until the next fit or SetAllStats call.
        _transformers[columnName] = transformer;
    }

    /// <summary>
    /// カラムに対応する Transformer を取得する。未登録なら null。
    /// </summary>
    /// <param name="columnName">入力カラム名</param>
    /// <returns>変換器。未登録の場合は null</returns>
    public ITransformer? GetTransformer(string columnName)
    {
        return _transformers.TryGetValue(columnName, out var transformer) ? transformer : null;
    }

    /// <summary>
    /// 訓練データから統計・辞書を学習する（train-only fit）
    /// </summary>
    /// <param name="data">訓練データのカラム辞書</param>
    public void FitAll(Dictionary<string, List<object?>> data)
    {
        // A column that is absent from data or has zero values skips Fit but still gets output
        // names, taken from the transformer in its unfitted state.
        foreach (var (columnName, transformer) in _transformers)
        {
            if (data.TryGetValue(columnName, out var values) && values.Count > 0)
            {
                transformer.Fit(values, columnName);
            }

            // 出力カラム名を登録
            _outputColumnNames[columnName] = transformer.GetOutputColumnNames(columnName);
        }
        // The check runs only after every transformer has been fitted and named, so when it
        // throws, the fitted state and the recorded names are left as they are.
        EnsureNoOutputColumnNameCollision();
    }

    /// <summary>
    /// 目的変数付きの訓練データから統計・辞書を学習する（ターゲットエンコーディング対応）
    /// </summary>
    /// <param name="data">訓練データのカラム辞書</param>
    /// <param name="targets">目的変数リスト</param>
    public void FitAllWithTarget(Dictionary<string, List<object?>> data, List<double> targets)
    {
        foreach (var (columnName, transformer) in _transformers)
        {
            if (data.TryGetValue(columnName, out var values) && values.Count > 0)
            {
                // Only Target transformers receive targets. The list is passed unchanged, so it
                // must line up index by index with values, and nothing here checks its length.
                if (transformer.Type == TransformationType.Target)
                {
                    transformer.FitWithTarget(values, targets, columnName);
                }
                else
                {
                    transformer.Fit(values, columnName);
                }
            }

            _outputColumnNames[columnName] = transformer.GetOutputColumnNames(columnName);
        }
        EnsureNoOutputColumnNameCollision();
    }

    /// <summary>
    /// 単一行を変換する
    /// </summary>
    /// <param name="row">カラム名 → 値の辞書</param>
    /// <returns>出力カラム名 → 変換後の値の辞書</returns>
    public Dictionary<string, double> TransformRow(Dictionary<string, object?> row)
    {
        var result = new Dictionary<string, double>(row.Count);

        // Each row entry produces output in row order: registered columns expand to their recorded
        // output names, and other columns pass through converted to double.
        foreach (var (colName, value) in row)
        {
            if (_transformers.TryGetValue(colName, out var transformer))
            {
                var converted = transformer.Transform(value);
                // This throws KeyNotFoundException for a registered column whose names were never
                // recorded. The code also assumes converted is no longer than outputNames.
                var outputNames = _outputColumnNames[colName];
                for (int i = 0; i < converted.Length; i++)
                {
                    var outputName = outputNames[i];
                    // 変換結果は出力カラム名をキーとした辞書へ書き込まれるため、異なる入力カラムの
                    // 変換出力どうしが同名の列を生成すると (通常カラムも含めて) 後勝ちで一方の値が
                    // 無言で消える。
                    if (!result.TryAdd(outputName, converted[i]))
                    {
                        // TryAdd also catches an unregistered pass-through column whose name
                        // equals a transformer output. The fit-time check cannot see that case,
                        // because it knows only registered columns. Example: a registered column
                        // yielding "c" and an unregistered column named "c" in the same row.
                        throw CreateOutputNameCollisionException(row, outputName);
                    }
                }
            }
            else
            {
                // 未登録カラムはそのまま数値変換
                if (!result.TryAdd(colName, ConvertToDouble(value)))
                {
                    throw CreateOutputNameCollisionException(row, colName);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// TransformRow で出力カラム名が衝突したときの例外を組み立てる。
    /// </summary>
    private InvalidOperationException CreateOutputNameCollisionException(Dictionary<string, object?> row, string outputName)
    {
        // 該当する列が 1 つも見つからなければ (不明) とする
        var collidingColumns = new List<string>();
        // The whole row is scanned in row order, so every column producing the clashing name is
        // listed, including the one whose value was added first.
        foreach (var columnName in row.Keys)
        {
            // 変換済みの列は出力カラム名に、未登録の通常カラムは自身の名前に一致するものを挙げる
            if (_transformers.TryGetValue(columnName, out _))
            {
                if (_outputColumnNames.TryGetValue(columnName, out var outputNames) && Array.IndexOf(outputNames, outputName) >= 0)
                {
                    collidingColumns.Add(columnName);
                }
            }
            else if (columnName == outputName)
            {
                collidingColumns.Add(columnName);
            }
        }

        // Multiple names are joined so the message reads 'A' と 'B'. With no match, the placeholder
        // text is used instead.
        var collidingNames = collidingColumns.Count > 0 ? string.Join("' と '", collidingColumns) : "(不明)";

        return new InvalidOperationException(
            $"変換後の出力カラム名 '{outputName}' がカラム '{collidingNames}' の間で衝突しています。" +
            "変換結果は出力カラム名をキーとした辞書へ書き込まれるため、衝突すると後勝ちで一方の値が無言で消えます。" +
            "欠損値処理方法 (欠損フラグ列など) やカラム名を見直してください。");
    }

    /// <summary>
    /// FitAll 後の全 Transformer の出力カラム名をフラットに列挙する
    /// </summary>
    /// <returns>全 Transformer の出力カラム名リスト</returns>
    public List<string> GetAllOutputColumnNames()
    {
        var names = new List<string>();
        // The order follows enumeration of _outputColumnNames and is not sorted. Within one
        // column, the transformer's own output order is kept.
        foreach (var outputNames in _outputColumnNames.Values)
        {
            names.AddRange(outputNames);
        }

        return names;
    }

    /// <summary>
    /// 全 Transformer の統計をカラム名 → ColumnStats の辞書で返す
    /// </summary>
    /// <returns>カラム名をキーにした統計辞書</returns>
    public Dictionary<string, ColumnStats> GetAllStats()
    {
        var stats = new Dictionary<string, ColumnStats>();
        foreach (var (colName, transformer) in _transformers)
        {
            stats[colName] = transformer.GetStats();
        }

        return stats;
    }

    /// <summary>
    /// カラム名 → ColumnStats の辞書から全 Transformer に統計を復元する
    /// </summary>
    /// <param name="stats">カラム名をキーにした統計辞書</param>
    public void SetAllStats(Dictionary<string, ColumnStats> stats)
    {
        foreach (var (colName, colStats) in stats)
        {
            // Entries for unregistered columns are ignored. A registered column missing from stats
            // keeps its current state and output names.
            if (_transformers.TryGetValue(colName, out var transformer))
            {
                transformer.SetStats(colStats);
                _outputColumnNames[colName] = transformer.GetOutputColumnNames(colName);
            }
        }
        EnsureNoOutputColumnNameCollision();
    }

    /// <summary>
    /// 入力カラムは _transformers の登録キーで一意だが、変換後の出力カラム名はカラムを横断して
    /// 衝突し得る。出力カラム名をキーとした辞書へ書き込むと後勝ちで一方が無言で消えるため、
    /// ここで明示的に拒否し、サイレントな不整合を起こさない。
    /// </summary>
    private void EnsureNoOutputColumnNameCollision()
    {
        // 登録順の Dictionary 列挙とは切り離して決定的にする (Ordinal はカルチャー非依存で
        // train/serve を通じて同一の順序になる)
        var byOutputName = new Dictionary<string, List<string>>();
        foreach (var (columnName, outputNames) in _outputColumnNames)
        {
            foreach (var outputName in outputNames)
            {
                if (!byOutputName.TryGetValue(outputName, out var columns))
                {
                    columns = new List<string>();
                    byOutputName[outputName] = columns;
                }

                columns.Add(columnName);
            }
        }

        // Sorting by ordinal key makes the message the same whatever the dictionary enumeration
        // order. Example: if columns A and B both yield "c", the detail reads 'c' (A と B
        // が同名の出力列を生成).
        var collisions = byOutputName
            .Where(kv => kv.Value.Count > 1)
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();
        if (collisions.Count > 0)
        {
            var detail = string.Join("; ", collisions.Select(c => $"'{c.Key}' ({string.Join(" と ", c.Value)} が同名の出力列を生成)"));
            throw new InvalidOperationException(
                $"変換後の出力カラム名がカラムを横断して衝突しています: {detail}。" +
                "変換結果は出力カラム名をキーとした辞書へ書き込まれるため、衝突すると後勝ちで一方の値が無言で消えます " +
                "(train/serve間で辞書の列挙順序が異なると勝者も変わり得ます)。欠損値処理方法 (欠損フラグ列など) やカラム名を見直してください。");
        }
    }

    /// <summary>
    /// object値をdoubleに変換する
    /// </summary>
    /// <param name="value">変換対象の値</param>
    /// <returns>変換後の数値。変換不能な場合は NaN</returns>
    private static double ConvertToDouble(object? value)
    {
        // Strings are parsed with the invariant culture, allowing exponents and thousands
        // separators, so "1,234.5" gives 1234.5 and "abc" gives NaN. bool, uint and any other
        // unlisted type also give NaN, and decimal is narrowed to double.
        return value switch
        {
            null => double.NaN,
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            short s => s,
            byte b => b,
            decimal dec => (double)dec,
            string str => double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result) ? result : double.NaN,
            _ => double.NaN
        };
    }
}
