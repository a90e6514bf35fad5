/*
 * Shared base for the numeric transformers. It holds the fitted flag, column name, missing-value
 * strategy and imputation mean, which each subclass fills in Fit or SetStats and reads in
 * Transform. ConvertToDouble turns any input into a double and uses NaN to mark a missing value.
 * ResolveImputedRawValue turns the stored strategy and mean into the raw replacement for a missing
 * value.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// 数値型変換器の基底クラス
/// </summary>
public abstract class BaseNumericTransformer : ITransformer
{
    protected bool _isFitted;
    protected string _columnName = string.Empty;
    protected MissingValueStrategy? _missingValueStrategy;
    protected double? _mean;

    public abstract TransformationType Type { get; }

    public bool IsFitted => _isFitted;

    public abstract void Fit(IEnumerable<object> values, string columnName);

    /// <summary>
    /// The targets are ignored, so fitting uses only the values unless a subclass overrides this.
    /// </summary>
    public virtual void FitWithTarget(IEnumerable<object> values, IEnumerable<double> targets, string columnName)
    {
        Fit(values, columnName);
    }

    public abstract double[] Transform(object value);

    public abstract string[] GetOutputColumnNames(string inputColumnName);

    public abstract ColumnStats GetStats();

    public abstract void SetStats(ColumnStats stats);

    /// <summary>
    /// 欠損フラグ列が有効かどうか
    /// </summary>
    protected bool IsMissingFlagEnabled =>
        _missingValueStrategy == MissingValueStrategy.MissingFlag;

    /// <summary>
    /// 生値(変換前)の補完値を取得する
    /// </summary>
    protected double? ResolveImputedRawValue()
    {
        return NumericMissingValueImputer.ResolveImputedRawValue(_missingValueStrategy, _mean);
    }

    /// <summary>
    /// Transform implementations call this first, so using the transformer before Fit or SetStats
    /// throws instead of working from empty state.
    /// </summary>
    protected void ValidateFitted()
    {
        if (!_isFitted)
        {
            throw new InvalidOperationException("Transformer is not fitted yet. Call Fit() first.");
        }
    }

    /// <summary>
    /// 値を数値に変換
    /// </summary>
    protected static double ConvertToDouble(object value)
    {
        if (value == null)
        {
            return double.NaN;
        }

        // Null, a string that does not parse (such as "abc"), any type not listed (such as a bool)
        // and a double that is already NaN all become NaN. Callers then treat each of these as
        // missing.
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
