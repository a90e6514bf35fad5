/*
 * Scales one numeric column into the 0 to 1 range using the minimum and maximum learned from
 * training values, and can add a second output that flags missing input. Fit, or SetStats when
 * restoring saved statistics, must run before Transform, which checks this through ValidateFitted.
 * Fit and SetStats both set min, max, the training mean and the column name, and both keep max
 * above min so the division never divides by zero. GetStats and SetStats write and read these same
 * fields, so saved statistics reproduce the fitted scaling at inference.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// 正規化トランスフォーマ（Min-Max）
/// 値を0〜1にスケーリングする: (x - min) / (max - min)
///
/// <para>
/// 推論時に訓練データの [min, max] の外側へはみ出した値は 0〜1 の範囲に
/// クリップする。
/// </para>
/// </summary>
public class NormalizationTransformer : BaseNumericTransformer
{
    /// <summary>
    /// Lower and upper bounds of the training values; after Fit or SetStats, _max is always greater
    /// than _min.
    /// </summary>
    private double _min;
    private double _max;

    /// <summary>
    /// Only the missing-value strategy is set here; the scaling bounds stay unset until Fit or
    /// SetStats.
    /// </summary>
    public NormalizationTransformer(
        MissingValueStrategy? missingValueStrategy = null)
    {
        _missingValueStrategy = missingValueStrategy;
    }

    public override TransformationType Type => TransformationType.Normalization;

    /// <summary>
    /// Values that ConvertToDouble maps to NaN are counted as missing and left out of min, max and
    /// mean.
    /// </summary>
    public override void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // 欠損値(NULL/NaN)は統計計算から除外する。
        var numericValues = values.Select(ConvertToDouble)
            .Where(v => !double.IsNaN(v))
            .ToList();

        // If every value is missing, the range becomes [0, 1] so that Transform passes raw values
        // through unchanged before clipping.
        if (numericValues.Count == 0)
        {
            // 全件欠損の場合は安全なデフォルト範囲を使用する
            _min = 0.0;
            _max = 1.0;
            // Mean戦略用の訓練統計量も妥当なデフォルトを保持する（全件欠損時は0）
            _mean = 0.0;
        }
        else
        {
            // Min and Max each enumerate the list, which is why the query above is materialised
            // with ToList.
            _min = numericValues.Min();
            _max = numericValues.Max();
            _mean = numericValues.Average();

            // 最小値と最大値が同じ場合の処理
            if (_max == _min)
            {
                // For a constant column of 5, max becomes 6, so an input of 5 maps to 0 and an
                // input of 7 maps to 2, clipped to 1.
                _max = _min + 1.0; // 0を避けるため+1
            }
        }

        // Transform checks this flag through ValidateFitted.
        _isFitted = true;
    }

    /// <summary>
    /// With min 10 and max 20, an input of 15 gives 0.5, 25 gives 1.5 clipped to 1, and 5 gives
    /// -0.5 clipped to 0.
    /// </summary>
    public override double[] Transform(object value)
    {
        ValidateFitted();

        // Missing input is detected in the same way as in Fit, by ConvertToDouble returning NaN.
        var rawValue = ConvertToDouble(value);
        var isMissing = double.IsNaN(rawValue);

        double mainValue;
        // A missing value is replaced by the imputed raw value, which is scaled and clipped like
        // any other value; when the strategy supplies no imputed value, the output is 0.0.
        if (isMissing)
        {
            // 戦略解決は推論時にのみ行う
            var imputedRaw = ResolveImputedRawValue();
            mainValue = imputedRaw.HasValue
                ? Clip((imputedRaw.Value - _min) / (_max - _min))
                : 0.0;
        }
        else
        {
            mainValue = Clip((rawValue - _min) / (_max - _min));
        }

        // The array order has to match GetOutputColumnNames: the scaled value comes first and the
        // missing flag second.
        return IsMissingFlagEnabled
            ? new[] { mainValue, isMissing ? 1.0 : 0.0 }
            : new[] { mainValue };
    }

    /// <summary>
    /// 訓練データの [min, max] に推論値が収まらない場合は 0〜1 の範囲にクリップする。
    /// </summary>
    private static double Clip(double normalized) =>
        Math.Max(0.0, Math.Min(1.0, normalized));

    /// <summary>
    /// Output names are the input column name plus the "_norm" and "_missing" suffixes.
    /// </summary>
    public override string[] GetOutputColumnNames(string inputColumnName)
    {
        return IsMissingFlagEnabled
            ? new[] { inputColumnName + "_norm", inputColumnName + "_missing" }
            : new[] { inputColumnName + "_norm" };
    }

    /// <summary>
    /// _columnName comes from Fit or SetStats, so the output names are empty-prefixed if neither
    /// has run.
    /// </summary>
    public override ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.Normalization,
            Min = _min,
            Max = _max,
            // 訓練時のFit済み値を保持
            Mean = _mean,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    /// <summary>
    /// Restores the fitted state without any data; the null defaults give the same range [0, 1] and
    /// mean 0 that Fit uses for an all-missing column.
    /// </summary>
    public override void SetStats(ColumnStats stats)
    {
        _min = stats.Min ?? 0;
        _max = stats.Max ?? 1;
        _mean = stats.Mean ?? 0.0;
        _missingValueStrategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(
            stats.MissingValueStrategy);
        // This repeats the guard from Fit so that saved statistics with max equal to min cannot
        // cause a division by zero in Transform.
        if (_max == _min) _max = _min + 1;

        if (stats.OutputColumnNames != null && stats.OutputColumnNames.Count > 0)
        {
            // Recovers the input column name by removing "_norm" from the first saved output name.
            _columnName = stats.OutputColumnNames[0].Replace("_norm", "");
        }
        _isFitted = true;
    }
}
