/*
 * Encodes a categorical ID column with target means. FitWithTarget pairs each ID with a target
 * value by position and averages the targets per ID and over all rows. Transform replaces an ID
 * with its average and falls back to the overall mean for an empty or unseen ID. The plain Fit
 * always throws, so state must come from FitWithTarget or SetStats. With MissingFlag, a second
 * output marks empty input.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// ターゲット（競走馬・ジョッキーID等）変換器
/// 各IDのターゲット平均値に置換する（ターゲット平均値エンコーディング）
/// </summary>
public class TargetTransformer : ITransformer
{
    private Dictionary<string, double> _targetMeans = [];
    private double _globalMean;
    private string _columnName = string.Empty;
    private bool _isFitted;
    private MissingValueStrategy? _missingValueStrategy;

    /// <summary>
    /// ターゲット変換器を作成する
    /// </summary>
    /// <param name="missingValueStrategy">null・空文字時のフォールバック</param>
    public TargetTransformer(MissingValueStrategy? missingValueStrategy = null)
    {
        // Rejects strategies not allowed for categorical columns when the object is built;
        // SetStats repeats the check for loaded strategies.
        MissingValueStrategyValidator.ValidateForCategorical(missingValueStrategy, nameof(TargetTransformer));
        _missingValueStrategy = missingValueStrategy;
    }

    /// <inheritdoc/>
    public TransformationType Type => TransformationType.Target;

    /// <inheritdoc/>
    public bool IsFitted => _isFitted;

    /// <inheritdoc/>
    public void Fit(IEnumerable<object> values, string columnName)
    {
        throw new InvalidOperationException(
            "TargetTransformer requires target values. Use FitWithTarget() instead.");
    }

    /// <summary>
    /// ターゲット値付きで学習
    /// </summary>
    /// <param name="values">ID値</param>
    /// <param name="targets">対応するターゲット値（着順など）</param>
    /// <param name="columnName">列名</param>
    public void FitWithTarget(IEnumerable<object> values, IEnumerable<double> targets, string columnName)
    {
        _columnName = columnName;

        // Both sequences are materialized so they are enumerated once and can be indexed in step;
        // the length check below relies on this.
        var valueList = values.ToList();
        var targetList = targets.ToList();

        if (valueList.Count != targetList.Count)
        {
            throw new ArgumentException("Values and targets must have the same length.");
        }

        // 全体平均を計算
        _globalMean = targetList.Count > 0 ? targetList.Average() : 0;

        // IDごとのターゲット平均を計算
        var targetSums = new Dictionary<string, (double Sum, int Count)>();

        for (int i = 0; i < valueList.Count; i++)
        {
            string id = ConvertToString(valueList[i]);
            // Null or empty IDs get no per-ID entry, but their targets still count toward the
            // global mean computed above.
            if (string.IsNullOrEmpty(id))
                continue;

            double target = targetList[i];

            if (targetSums.TryGetValue(id, out var existing))
            {
                targetSums[id] = (existing.Sum + target, existing.Count + 1);
            }
            else
            {
                targetSums[id] = (target, 1);
            }
        }

        // For example, ID "A" with targets 1 and 3 and ID "B" with target 5 give A=2, B=5 and a
        // global mean of 3.
        _targetMeans = targetSums.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.Sum / kvp.Value.Count
        );

        _isFitted = true;
    }

    /// <inheritdoc/>
    public double[] Transform(object? value)
    {
        if (!_isFitted)
        {
            throw new InvalidOperationException("Transformer is not fitted yet. Call FitWithTarget() first.");
        }

        var id = ConvertToString(value);

        bool isMissing = string.IsNullOrEmpty(id);
        double result;
        // Empty input and an ID never seen in fitting both receive the global mean; only the empty
        // case sets the missing flag to 1.
        if (isMissing)
        {
            result = _globalMean;
        }
        else if (_targetMeans.TryGetValue(id, out var targetMean))
        {
            result = targetMean;
        }
        else
        {
            result = _globalMean;
        }

        if (_missingValueStrategy == MissingValueStrategy.MissingFlag)
            return [result, isMissing ? 1.0 : 0.0];
        return [result];
    }

    /// <inheritdoc/>
    public string[] GetOutputColumnNames(string inputColumnName)
    {
        if (_missingValueStrategy != MissingValueStrategy.MissingFlag)
            return [$"{inputColumnName}_target"];
        return [$"{inputColumnName}_target", $"{inputColumnName}_missing"];
    }

    /// <inheritdoc/>
    public ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.Target,
            TargetMeans = new Dictionary<string, double>(_targetMeans),
            GlobalTargetMean = _globalMean,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    /// <inheritdoc/>
    public void SetStats(ColumnStats stats)
    {
        var missingValueStrategy = stats.MissingValueStrategy.ParseMissingValueStrategy();
        MissingValueStrategyValidator.ValidateForCategorical(missingValueStrategy, nameof(TargetTransformer));
        _missingValueStrategy = missingValueStrategy;
        // Missing stats fall back to an empty table and a global mean of 0, so every ID then
        // encodes to 0.
        _targetMeans = stats.TargetMeans ?? new Dictionary<string, double>();
        _globalMean = stats.GlobalTargetMean ?? 0;

        if (stats.OutputColumnNames is { Count: > 0 })
        {
            // Recovers the input name from the first output, for example "jockey_target" becomes
            // "jockey".
            _columnName = stats.OutputColumnNames[0].Replace("_target", "");
        }

        _isFitted = true;
    }

    private static string ConvertToString(object? value)
    {
        if (value == null)
            return string.Empty;

        // IDs are matched by their ToString text, so the integer 1 and the string "1" share one
        // key.
        return value.ToString() ?? string.Empty;
    }
}
