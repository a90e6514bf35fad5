/*
 * Encodes a categorical column as integer labels. Fit converts values to strings, drops null and
 * empty ones and counts each category. It then narrows the set with optional filters applied in
 * this order: coverage ratio, minimum frequency, maximum count. The kept names are sorted and
 * numbered from 0. One extra label, equal to their count, is shared by unseen, aggregated and
 * missing values. Transform looks a value up and, under MissingFlag, adds a 0/1 missing column.
 * GetStats and SetStats carry the label map, strategy and aggregation settings.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// ラベル変換器（カテゴリ値→整数ラベル）
/// </summary>
/// <remarks>
/// LightGBM等の高速学習用に、カテゴリ型データを整数値にエンコードする
///
/// 低頻度カテゴリ集約機能：
/// - MinCategoryFrequency: 最小出現頻度（この頻度未満のカテゴリは集約）
/// - MaxCategories: 最大カテゴリ数（上位N件のみ保持）
/// - CoverageRatio: 高頻度カテゴリのサンプルカバレッジ比率（0.0〜1.0）
///   高頻度カテゴリのカバレッジ比率に達した時点で低頻度カテゴリを集約
/// </remarks>
public class LabelTransformer : ITransformer
{
    private Dictionary<string, int> _labelMap = new();
    private int? _minCategoryFrequency;
    private int? _maxCategories;
    private double? _coverageRatio;
    /// <summary>
    /// Categories counted in Fit but given no label of their own. Transform gives them
    /// _unknownLabel, and GetStats reports them.
    /// </summary>
    private HashSet<string> _aggregatedCategories = new();  // 集約されたカテゴリ名
    private int _originalCategoryCount;
    private string _columnName = string.Empty;
    /// <summary>
    /// Equals _labelMap.Count after Fit or SetStats, one past the highest label. With three kept
    /// categories it is 3.
    /// </summary>
    private int _unknownLabel = -1;
    private bool _isFitted;
    private MissingValueStrategy? _missingValueStrategy;

    public TransformationType Type => TransformationType.Label;

    public bool IsFitted => _isFitted;

    public LabelTransformer()
        : this(null, null, null, null)
    {
    }

    public LabelTransformer(int? minCategoryFrequency, int? maxCategories, double? coverageRatio, MissingValueStrategy? missingValueStrategy = null)
    {
        // 集約パラメータのバリデーション
        AggregationParameterValidator.Validate(minCategoryFrequency, maxCategories, coverageRatio);

        // カテゴリ値への欠損値戦略バリデーション
        MissingValueStrategyValidator.ValidateForCategorical(missingValueStrategy, nameof(LabelTransformer));

        // Fields are assigned only after both validators return. A Zero or Mean strategy makes
        // ValidateForCategorical throw ArgumentException first.
        _minCategoryFrequency = minCategoryFrequency;
        _maxCategories = maxCategories;
        _coverageRatio = coverageRatio;
        _missingValueStrategy = missingValueStrategy;
    }

    public void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // カテゴリ値を抽出
        var categoryValues = values
            .Select(ConvertToString)
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        // 各カテゴリの出現頻度を計算
        var categoryFrequencies = categoryValues
            .GroupBy(s => s)
            .ToDictionary(g => g.Key, g => g.Count());

        // 統計情報: 元のカテゴリ数
        _originalCategoryCount = categoryFrequencies.Count;

        // フィルタリングロジック
        IEnumerable<KeyValuePair<string, int>> filteredCategories = categoryFrequencies;

        // 1. カバレッジ比率フィルタ（先に実行して高頻度カテゴリを特定）
        if (_coverageRatio.HasValue)
        {
            // Example: counts A=4, B=3, C=3 and ratio 0.5 give a total of 10 and a target of 5. A
            // brings the sum to 4 and B (placed before C by the ordinal tie-break) brings it to 7.
            // C is then skipped, so A and B are kept.
            int totalSamples = categoryFrequencies.Values.Sum();
            long targetCoverage = (long)Math.Ceiling(totalSamples * _coverageRatio.Value);
            long cumulativeCoverage = 0;
            var keptKeys = new HashSet<string>();

            // 出現頻度の降順でソートして高頻度カテゴリから順に積み上げ
            var sortedByFrequency = categoryFrequencies
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal); // 決定論的な動作のためのタイブレーカー

            foreach (var kv in sortedByFrequency)
            {
                // The check comes before the add, so the category that crosses the target is kept.
                // With a ratio of 0 the target is 0 and no category is kept.
                if (cumulativeCoverage >= targetCoverage)
                    break;
                cumulativeCoverage += kv.Value;
                keptKeys.Add(kv.Key);
            }

            filteredCategories = filteredCategories.Where(kv => keptKeys.Contains(kv.Key));
        }

        // 2. MinCategoryFrequencyフィルタ
        if (_minCategoryFrequency.HasValue)
        {
            // Compares each category's full count from Fit against the threshold, after the
            // coverage filter has already narrowed the set.
            filteredCategories = filteredCategories.Where(kv => kv.Value >= _minCategoryFrequency.Value);
        }

        // 3. MaxCategoriesフィルタ（最後に実行）
        if (_maxCategories.HasValue)
        {
            // Keeps the most frequent of the remaining categories, with ties broken by ordinal
            // name. Running last, it caps whatever the first two filters left.
            filteredCategories = filteredCategories
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal) // 決定論的な動作のためのタイブレーカー
                .Take(_maxCategories.Value);
        }

        // 決定論的なラベル付けのためキーでソート
        var sortedCategories = filteredCategories.Select(kv => kv.Key)
            .OrderBy(s => s)
            .ToList();

        // 保持するカテゴリの集合を作成
        var keptCategories = sortedCategories.ToHashSet();

        // 集約されたカテゴリを記録（全カテゴリのうち保持対象外のもの）
        var allCategories = categoryFrequencies.Keys;
        // Every counted category that was not kept ends up here, so with no filter set this is
        // empty.
        _aggregatedCategories = allCategories
            .Where(category => !keptCategories.Contains(category))
            .ToHashSet();

        // 0 ベースのラベルを割り当て
        _labelMap = sortedCategories
            .Select((category, index) => new { Category = category, Label = index })
            .ToDictionary(x => x.Category, x => x.Label);

        // 未知値ラベル（次の利用可能なラベル）
        _unknownLabel = _labelMap.Count;
        // Labels follow the order of the default string comparer, not the ordinal one used for
        // tie-breaks. Kept names A and B become 0 and 1, and the unknown label is 2.
        _isFitted = true;
    }

    public void FitWithTarget(IEnumerable<object> values, IEnumerable<double> targets, string columnName)
    {
        Fit(values, columnName);
    }

    public double[] Transform(object value)
    {
        if (!_isFitted)
        {
            throw new InvalidOperationException("Transformer is not fitted yet. Call Fit() first.");
        }

        var stringValue = ConvertToString(value);

        // 欠損値の扱い:
        //   - 欠損フラグ列戦略が明示指定された場合: ラベルは _unknownLabel、フラグ列は 1.0。
        //   - それ以外の場合: 未知値扱いのラベル(_unknownLabel) をそのまま返す(従来挙動)。
        bool isMissing = string.IsNullOrEmpty(stringValue);
        double labelValue;
        if (isMissing)
        {
            // A missing value gets the same label as an unseen category. Only the MissingFlag
            // column tells the two apart.
            labelValue = _unknownLabel;
        }
        else
        {
            // 完全一致
            if (_labelMap.TryGetValue(stringValue, out int label))
            {
                labelValue = label;
            }
            else
            {
                // 未知語
                labelValue = _unknownLabel;
            }
        }

        if (_missingValueStrategy == MissingValueStrategy.MissingFlag)
        {
            return new[] { labelValue, isMissing ? 1.0 : 0.0 };
        }

        return new[] { labelValue };
    }

    public string[] GetOutputColumnNames(string inputColumnName)
    {
        if (_missingValueStrategy != MissingValueStrategy.MissingFlag)
        {
            return new[] { $"{inputColumnName}_label" };
        }
        return new[] { $"{inputColumnName}_label", $"{inputColumnName}_missing" };
    }

    public ColumnStats GetStats()
    {
        var stats = new ColumnStats
        {
            TransformationType = TransformationType.Label,
            LabelMap = new Dictionary<string, int>(_labelMap),
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };

        // 低頻度カテゴリ集約情報
        if (_minCategoryFrequency.HasValue || _maxCategories.HasValue || _coverageRatio.HasValue || _aggregatedCategories.Count > 0)
        {
            // Written when any aggregation setting is present or some category was aggregated.
            // With no settings nothing is aggregated, so the block is omitted.
            stats.LowFrequencyAggregation = new LowFrequencyAggregationInfo
            {
                FrequencyThreshold = _minCategoryFrequency,
                MaxCategories = _maxCategories,
                CoverageRatio = _coverageRatio,
                AggregatedCategories = _aggregatedCategories.Count > 0 ? _aggregatedCategories.ToList() : null,
                OriginalCategoryCount = _originalCategoryCount,
                FinalCategoryCount = _labelMap.Count
            };
        }

        return stats;
    }

    public void SetStats(ColumnStats stats)
    {
        var strategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(stats.MissingValueStrategy);
        // Stored stats are validated again, so a persisted Zero or Mean strategy makes SetStats
        // throw before the label map is replaced.
        MissingValueStrategyValidator.ValidateForCategorical(strategy, nameof(LabelTransformer));
        _missingValueStrategy = strategy;

        // The unknown label is derived from the restored map, following the same rule as Fit.
        _labelMap = stats.LabelMap ?? new Dictionary<string, int>();
        // 未知値ラベルは labelMap.Count で導出可能
        _unknownLabel = _labelMap.Count;

        // 集約情報から復元
        if (stats.LowFrequencyAggregation != null)
        {
            _minCategoryFrequency = stats.LowFrequencyAggregation.FrequencyThreshold;
            _maxCategories = stats.LowFrequencyAggregation.MaxCategories;
            _coverageRatio = stats.LowFrequencyAggregation.CoverageRatio;
            _aggregatedCategories = stats.LowFrequencyAggregation.AggregatedCategories != null
                ? new HashSet<string>(stats.LowFrequencyAggregation.AggregatedCategories)
                : new HashSet<string>();
            _originalCategoryCount = stats.LowFrequencyAggregation.OriginalCategoryCount;
        }
        else
        {
            _minCategoryFrequency = null;
            _maxCategories = null;
            _coverageRatio = null;
            _aggregatedCategories = new HashSet<string>();
            // With no aggregation info, the original count falls back to the label count, as if no
            // category had been dropped.
            _originalCategoryCount = _labelMap.Count;
        }

        if (stats.OutputColumnNames is { Count: > 0 })
        {
            // Removing "_label" from the first output name recovers the input name given to
            // GetOutputColumnNames.
            _columnName = stats.OutputColumnNames[0].Replace("_label", "");
        }
        _isFitted = true;
    }

    private static string ConvertToString(object value)
    {
        if (value == null)
        {
            // Null becomes the empty string, which Fit drops and Transform treats as missing.
            return string.Empty;
        }

        return value.ToString() ?? string.Empty;
    }
}
