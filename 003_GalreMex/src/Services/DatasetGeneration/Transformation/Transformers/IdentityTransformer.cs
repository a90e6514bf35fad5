/*
 * Passes a numeric column through unchanged, except that a missing value is replaced by the
 * imputed raw value from NumericMissingValueImputer, or by 0.0 if none is resolved. Under
 * MissingFlag a 0/1 missing column follows the value. Fit records only the column name and the
 * mean of the parseable values. GetStats and SetStats carry that mean and the strategy, and the
 * output column keeps the input name.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// 恒等変換器（パススルー）
/// </summary>
/// <remarks>
/// 変換なしでそのまま返す
///
/// 本クラスは ITransformer を直接実装し、欠損値補完戦略（「欠損フラグ列」を含む）と
/// 補完用の平均値を保持する。
///
/// 補完ロジックは <see cref="NumericMissingValueImputer"/> に委譲し、数値型変換器と共通化する。
/// </remarks>
public class IdentityTransformer : ITransformer
{
    private string _columnName = string.Empty;
    private MissingValueStrategy? _missingValueStrategy;
    private double? _mean;

    public TransformationType Type => TransformationType.None;

    /// <summary>
    /// Always reports fitted, and Transform makes no check, so it can run before Fit. In that case
    /// the mean passed to the imputer is still null.
    /// </summary>
    public bool IsFitted => true;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="missingValueStrategy">欠損値補完戦略 (null または Remove の場合は既定動作)</param>
    public IdentityTransformer(MissingValueStrategy? missingValueStrategy = null)
    {
        _missingValueStrategy = missingValueStrategy;
    }

    public void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // 数値に変換して平均値を算出 (平均値補完で使用)
        var numericValues = values
            .Select(ConvertToDouble)
            .Where(v => !double.IsNaN(v));

        // Only values that convert to a non-NaN double count toward the mean: for inputs 2, "4"
        // and null, the mean is taken over 2 and 4.
        _mean = NumericMissingValueImputer.ComputeMean(numericValues);
    }

    public void FitWithTarget(IEnumerable<object> values, IEnumerable<double> targets, string columnName)
    {
        Fit(values, columnName);
    }

    public double[] Transform(object value)
    {
        double numericValue = ConvertToDouble(value);
        bool isMissing = double.IsNaN(numericValue);

        // 欠損値の扱い:
        //   - 欠損時は補完値 (なければ 0.0) を返し、それ以外は自身の値を返す。
        //   - 欠損フラグ列戦略ではフラグ列 (欠損時 1.0) を追加する。
        //   - 補完解決は NumericMissingValueImputer に集約し、Binning / Log と共通化する。
        double rawValueForOutput;
        if (isMissing)
        {
            // A null result from the imputer becomes 0.0, so a missing input still yields a number
            // in this column.
            rawValueForOutput = NumericMissingValueImputer.ResolveImputedRawValue(_missingValueStrategy, _mean) ?? 0.0;
        }
        else
        {
            rawValueForOutput = numericValue;
        }

        // 欠損フラグ列戦略の場合は2列出力
        if (_missingValueStrategy == MissingValueStrategy.MissingFlag)
        {
            return new[] { rawValueForOutput, isMissing ? 1.0 : 0.0 };
        }

        return new[] { rawValueForOutput };
    }

    public string[] GetOutputColumnNames(string inputColumnName)
    {
        if (_missingValueStrategy != MissingValueStrategy.MissingFlag)
        {
            return new[] { inputColumnName };
        }
        return new[] { inputColumnName, $"{inputColumnName}_missing" };
    }

    public ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.None,
            Mean = _mean,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    public void SetStats(ColumnStats stats)
    {
        // A missing stored mean stays null here, whereas LogTransformer and BinningTransformer
        // restore it as 0.
        _mean = stats.Mean;
        _missingValueStrategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(stats.MissingValueStrategy);
        if (stats.OutputColumnNames is { Count: > 0 })
        {
            // The first output name is the input name itself, so there is no suffix to strip.
            _columnName = stats.OutputColumnNames[0];
        }
    }

    /// <summary>
    /// Follows the same conversion rules as BaseNumericTransformer.ConvertToDouble, which this
    /// class does not inherit. A type added to one of the two is not handled by the other. Strings
    /// are parsed with double.TryParse under the current culture.
    /// </summary>
    private static double ConvertToDouble(object value)
    {
        if (value == null)
        {
            return double.NaN;
        }

        return value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            short s => s,
            byte b => b,
            decimal dec => (double)dec,
            string str => double.TryParse(str, out var d) ? d : double.NaN,
            _ => double.NaN
        };
    }
}
