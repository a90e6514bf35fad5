/*
 * Maps a numeric value x to log(1 + x), with negative inputs clamped to 0.0. A missing value is
 * replaced by the log of the imputed raw value from the base class, or by 0.0 if none is resolved.
 * Fit learns only the column name and the mean of parseable values. Under MissingFlag, Transform
 * adds a 0/1 missing column.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// Log変換器: x' = log(1 + x)
/// </summary>
/// <remarks>
/// 非負の値を対象とする
/// 負値は 0 として扱う。
/// </remarks>
public class LogTransformer : BaseNumericTransformer
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="missingValueStrategy">欠損値補完戦略 (null または Remove の場合は既定動作)</param>
    public LogTransformer(MissingValueStrategy? missingValueStrategy = null)
    {
        _missingValueStrategy = missingValueStrategy;
    }

    public override TransformationType Type => TransformationType.Log;

    public override void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // 欠損値補完用の平均値を算出
        var numericValues = values
            .Select(ConvertToDouble)
            .Where(v => !double.IsNaN(v));
        _mean = NumericMissingValueImputer.ComputeMean(numericValues);

        _isFitted = true;
    }

    public override double[] Transform(object value)
    {
        ValidateFitted();

        double numericValue = ConvertToDouble(value);
        bool isMissing = double.IsNaN(numericValue);

        // 欠損値の扱い:
        //   - 欠損フラグ列戦略では、補完値を変換したうえでフラグ列 1.0 を追加する。
        //   - ゼロ/平均補完では、補完値を Log1P 相当に変換する (なければ 0.0)。
        double transformedValue;
        if (isMissing)
        {
            double? imputed = ResolveImputedRawValue();
            // The imputed value gets the same clamp and log as a real value, so a mean of 9
            // becomes log(10), about 2.303.
            transformedValue = imputed.HasValue
                ? (imputed.Value < 0 ? 0.0 : Math.Log(imputed.Value + 1.0))
                : 0.0;
        }
        else if (numericValue < 0)
        {
            // 負値は0として扱う
            transformedValue = 0.0;
        }
        else
        {
            // 0 gives 0, 1 gives log 2 (about 0.693), and -3 goes through the branch above to 0.
            // Without that clamp, a value between -1 and 0 would give a negative output, and -1
            // would give negative infinity.
            transformedValue = Math.Log(numericValue + 1.0);
        }

        if (IsMissingFlagEnabled)
        {
            return new[] { transformedValue, isMissing ? 1.0 : 0.0 };
        }

        return new[] { transformedValue };
    }

    public override string[] GetOutputColumnNames(string inputColumnName)
    {
        if (!IsMissingFlagEnabled)
        {
            return new[] { $"{inputColumnName}_log" };
        }
        return new[] { $"{inputColumnName}_log", $"{inputColumnName}_missing" };
    }

    public override ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.Log,
            Mean = _mean,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    public override void SetStats(ColumnStats stats)
    {
        // A missing stored mean is restored as 0 instead of null.
        _mean = stats.Mean ?? 0.0;
        _missingValueStrategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(stats.MissingValueStrategy);
        if (stats.OutputColumnNames is { Count: > 0 })
        {
            // Removing "_log" from the first output name recovers the input column name.
            _columnName = stats.OutputColumnNames[0].Replace("_log", "");
        }
        _isFitted = true;
    }
}
