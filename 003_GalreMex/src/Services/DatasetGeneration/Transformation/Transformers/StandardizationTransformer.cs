/*
 * Applies Z-score scaling to one numeric column. Fit computes the mean and population standard
 * deviation of the non-NaN values, and Transform maps a value to (x - mean) / std, with an
 * optional missing-indicator column. GetStats and SetStats save and restore these statistics, so a
 * fitted state can be reused without refitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// 標準化（Z-score）変換器
/// 学習データの平均と標準偏差に基づいて変換
/// </summary>
public class StandardizationTransformer : BaseNumericTransformer
{
    /// <summary>
    /// Fit never leaves this at zero, because Transform divides by it.
    /// </summary>
    private double _std;

    /// <summary>
    /// 標準化変換器を作成する
    /// </summary>
    /// <param name="missingValueStrategy">欠損値の処理方法</param>
    public StandardizationTransformer(MissingValueStrategy? missingValueStrategy = null)
    {
        _missingValueStrategy = missingValueStrategy;
    }

    /// <inheritdoc/>
    public override TransformationType Type => TransformationType.Standardization;

    /// <inheritdoc/>
    public override void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // 有効な値（非NaN）を抽出して統計量を計算
        var numericValues = values
            .Select(ConvertToDouble)
            .Where(v => !double.IsNaN(v))
            .ToList();

        // With no usable values, mean 0 and std 1 make Transform return each value unchanged.
        if (numericValues.Count == 0)
        {
            // データがない場合はデフォルト値を設定
            _mean = 0;
            _std = 1;
        }
        else
        {
            _mean = numericValues.Average();
            // Dividing by Count gives the population variance; for values 2 and 4 the mean is 3,
            // the variance 1 and the std 1.
            var variance = numericValues.Sum(v => Math.Pow(v - _mean.Value, 2)) / numericValues.Count;
            _std = Math.Sqrt(variance);

            // 標準偏差がゼロの場合は1に設定（除算エラー防止）
            if (_std == 0)
            {
                // A constant column, for example all 5, has std 0; with std 1 every value maps to
                // 0 instead of dividing by zero.
                _std = 1;
            }
        }

        _isFitted = true;
    }

    /// <inheritdoc/>
    public override double[] Transform(object? value)
    {
        ValidateFitted();

        var numericValue = ConvertToDouble(value);

        // NaNの場合は欠損値処理に従って補間（補間値がなければ0）
        bool isMissing = double.IsNaN(numericValue);
        double transformedValue;
        if (isMissing)
        {
            // A missing value is replaced by the base class's imputed raw value and scaled like
            // any other; when there is none, the result is 0, the mean's position.
            var rawValue = ResolveImputedRawValue();
            transformedValue = rawValue.HasValue ? (rawValue.Value - _mean.GetValueOrDefault()) / _std : 0.0;
        }
        else
        {
            transformedValue = (numericValue - _mean.GetValueOrDefault()) / _std;
        }

        if (IsMissingFlagEnabled)
            return [transformedValue, isMissing ? 1.0 : 0.0];
        return [transformedValue];
    }

    /// <inheritdoc/>
    public override string[] GetOutputColumnNames(string inputColumnName)
    {
        if (!IsMissingFlagEnabled)
            return [$"{inputColumnName}_std"];
        return [$"{inputColumnName}_std", $"{inputColumnName}_missing"];
    }

    /// <inheritdoc/>
    public override ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.Standardization,
            Mean = _mean,
            Std = _std,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    /// <inheritdoc/>
    public override void SetStats(ColumnStats stats)
    {
        _mean = stats.Mean ?? 0;
        _std = stats.Std ?? 1;
        _missingValueStrategy = stats.MissingValueStrategy.ParseMissingValueStrategy();

        if (stats.OutputColumnNames != null && stats.OutputColumnNames.Count > 0)
        {
            // Recovers the input column name from the first output name, for example "age_std"
            // becomes "age"; Replace removes every "_std" in the string.
            _columnName = stats.OutputColumnNames[0].Replace("_std", "");
        }

        _isFitted = true;
    }
}
