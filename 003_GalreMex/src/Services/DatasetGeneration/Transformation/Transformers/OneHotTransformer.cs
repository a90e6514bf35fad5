/*
 * Encodes a categorical column as one-hot columns, one for each category kept from the training
 * data. Fit counts the non-empty values and can merge rare categories into an all-zero encoding in
 * three ordered stages: coverage ratio, then minimum frequency, then maximum category count. When
 * no category is merged, the least frequent category becomes a reference that gets no column (N-1
 * encoding). Otherwise every kept category gets its own column. Transform, GetOutputColumnNames,
 * GetStats and SetStats all read the same ordered category list and merged-category set, and
 * SetStats rebuilds them from saved statistics so that no refit is needed. Fit or SetStats must
 * run before Transform.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// OneHotエンコーディングトランスフォーマ
/// カテゴリ値を one-hot ベクトルに変換する。
/// </summary>
public class OneHotTransformer : ITransformer
{
    private MissingValueStrategy? _missingValueStrategy;
    private int? _minCategoryFrequency;
    private int? _maxCategories;
    private double? _coverageRatio;
    /// <summary>
    /// The order matters: under N-1 encoding index 0 holds the reference category, and the output
    /// columns follow indices 1 and up.
    /// </summary>
    private List<string> _categories = [];
    /// <summary>
    /// Categories merged during Fit; Transform encodes them as all zeros, and an empty set is what
    /// turns on N-1 encoding.
    /// </summary>
    private HashSet<string> _aggregatedCategories = [];
    /// <summary>
    /// Number of distinct non-empty categories before any merging, saved for reporting in GetStats.
    /// </summary>
    private int _originalCategoryCount;
    private string _columnName = string.Empty;
    private bool _isFitted;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="minCategoryFrequency">最小カテゴリ出現頻度（指定すると低頻度カテゴリを集約）</param>
    /// <param name="maxCategories">最大カテゴリ数（指定するとこの数を超えた場合、頻度の高い順にカテゴリを保持し、それ以外を集約）</param>
    /// <param name="coverageRatio">カバレッジ率（0.0-1.0、指定すると累積度数がこの割合に達するまで出現頻度の高い順にカテゴリを保持）</param>
    /// <param name="missingValueStrategy">欠損値処理戦略（カテゴリ系: null/自動 または欠損フラグ列追加）</param>
    public OneHotTransformer(int? minCategoryFrequency = null, int? maxCategories = null,
        double? coverageRatio = null, MissingValueStrategy? missingValueStrategy = null)
    {
        AggregationParameterValidator.Validate(minCategoryFrequency, maxCategories, coverageRatio);

        MissingValueStrategyValidator.ValidateForCategorical(
            missingValueStrategy, nameof(OneHotTransformer));

        _minCategoryFrequency = minCategoryFrequency;
        _maxCategories = maxCategories;
        _coverageRatio = coverageRatio;
        _missingValueStrategy = missingValueStrategy;
    }

    public TransformationType Type => TransformationType.OneHot;
    public bool IsFitted => _isFitted;

    /// <summary>集約されたカテゴリが存在するかどうか</summary>
    private bool HasAggregation => _aggregatedCategories.Count > 0;

    /// <summary>
    /// N-1エンコーディングを使用するかどうか。
    /// カテゴリ集約が発生していない場合のみ、先頭カテゴリを基準値として除外し、
    /// 残り N-1 個だけを one-hot 化する
    /// （Fit時に頻度が最小のカテゴリを先頭に置く）。
    /// </summary>
    private bool UseNMinusOneEncoding => !HasAggregation && _categories.Count > 0;

    /// <summary>
    /// Each call rebuilds the category list and merged set from scratch, so fitting again replaces
    /// the previous results.
    /// </summary>
    public void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;

        // 各カテゴリの頻度をカウント（NULL・空文字は除外）
        var frequencies = values.Select(ConvertToString)
            .Where(s => !string.IsNullOrEmpty(s))
            .GroupBy(s => s)
            .ToDictionary(g => g.Key, g => g.Count());

        _originalCategoryCount = frequencies.Count;
        _aggregatedCategories = [];

        var remainingFrequencies = frequencies.AsEnumerable();

        // まず下位ηカット（カバレッジ率指定）を適用
        if (_coverageRatio.HasValue)
        {
            // With counts A=5, B=3 and C=2 and a ratio of 0.7, the total is 10 and the target is
            // 7. A is kept (sum 5), B is kept (sum 8), and C is merged because 8 is already at
            // least 7.
            var total = frequencies.Values.Sum();
            // 整数閾値での切り上げ: total * ratio 以上の最小の整数
            var target = (long)Math.Ceiling(total * _coverageRatio.Value);

            // 頻度の高い順に並べる。
            // 同頻度時にカテゴリ名の昇順でタイブレークし、実行・環境間で配分を決定論的にする
            // （Fit統計に保存される AggregatedCategories が同一のデータで実行ごとに変わるのを防ぐ）。
            var sorted = frequencies.OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .ToList();
            long cumSum = 0;
            var keptKeys = new HashSet<string>();
            foreach (var kv in sorted)
            {
                // A category is kept while the running sum is still below the target, so the
                // category that reaches the target is itself kept.
                if (cumSum >= target)
                {
                    _aggregatedCategories.Add(kv.Key);
                }
                else
                {
                    cumSum += kv.Value;
                    keptKeys.Add(kv.Key);
                }
            }
            remainingFrequencies = frequencies.Where(kv => keptKeys.Contains(kv.Key));
        }

        // 頻度閾値指定（閾値未満のカテゴリを集約する）
        if (_minCategoryFrequency.HasValue)
        {
            // Only categories that survived the coverage step are tested here. ToList takes a
            // snapshot before the set is changed.
            foreach (var key in remainingFrequencies
                .Where(kv => kv.Value < _minCategoryFrequency.Value)
                .Select(kv => kv.Key).ToList())
            {
                _aggregatedCategories.Add(key);
            }
            remainingFrequencies = remainingFrequencies.Where(kv => kv.Value >= _minCategoryFrequency.Value);
        }

        // 最大カテゴリ数指定。
        // カバレッジ処理・頻度閾値処理後の残存分布に対して適用し、
        // 超える場合は頻度上位 N カテゴリを残し、残りを集約する。
        if (_maxCategories.HasValue)
        {
            var sortedByFreq = remainingFrequencies
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .ToList();
            // With four remaining categories and a maximum of 2, the two most frequent are kept
            // (ties go to the ordinal name order) and the other two are merged.
            if (sortedByFreq.Count > _maxCategories.Value)
            {
                foreach (var kv in sortedByFreq.Skip(_maxCategories.Value))
                {
                    _aggregatedCategories.Add(kv.Key);
                }
                // 切り捨てられたカテゴリは one-hot から外す
                remainingFrequencies = sortedByFreq.Take(_maxCategories.Value);
            }
        }

        var finalCategoryList = remainingFrequencies.ToList();

        // N-1 encoding is used only when no stage merged anything, which matches the
        // UseNMinusOneEncoding check that Transform and SetStats rely on.
        if (_aggregatedCategories.Count == 0 && finalCategoryList.Count > 0)
        {
            // N-1エンコーディング: 最も頻度の低いカテゴリを基準値とする。
            // 頻度同点時はカテゴリ名の昇順で先頭のカテゴリを選ぶ（決定論性）。
            var minFreq = finalCategoryList.Min(kv => kv.Value);
            // With counts a=4, b=1 and c=1, b and c tie at the minimum and b is chosen. Note that
            // this OrderBy uses the default string comparer, while the earlier tie-breaks use the
            // ordinal comparer.
            var referenceCategory = finalCategoryList
                .Where(kv => kv.Value == minFreq)
                .OrderBy(kv => kv.Key)
                .First().Key;

            // For that example the list becomes [b, a, c], so the outputs are col_a and col_c, and
            // b is encoded as all zeros.
            _categories = [referenceCategory];
            _categories.AddRange(finalCategoryList
                .Where(kv => kv.Key != referenceCategory)
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Key));
        }
        else
        {
            // 集約が発生している場合は集約カテゴリが全0ベクトルとなるため、
            // 全カテゴリを出力列とする。
            _categories = finalCategoryList.OrderBy(kv => kv.Key).Select(kv => kv.Key).ToList();
        }

        // 欠損フラグ列が有効な場合、出力列名は {元のカラム名}_missing となる。
        // データに元からカテゴリ値 "missing" が含まれると、その通常のOneHot出力列名も
        // 同じ {元のカラム名}_missing になり衝突するため、欠損フラグ列が
        // 有効な状態ではカテゴリ値 "missing" を禁止する。
        EnsureNoMissingFlagCollision();

        _isFitted = true;
    }

    /// <summary>
    /// It checks only the categories that become output columns. Under N-1 encoding, a reference
    /// category named "missing" produces no column and is allowed.
    /// </summary>
    private void EnsureNoMissingFlagCollision()
    {
        if (_missingValueStrategy != MissingValueStrategy.MissingFlag)
            return;

        // N-1エンコーディング時は基準値カテゴリが出力列へ展開されないため除外して検査する
        var outputCategories = UseNMinusOneEncoding
            ? _categories.Skip(1)
            : _categories;

        if (outputCategories.Any(c => c == "missing"))
        {
            throw new InvalidOperationException(
                $"カラム '{_columnName}' に欠損フラグ列を追加できません。カテゴリ値 \"missing\" が" +
                $"存在するため、通常のOneHot出力列名と欠損フラグ列名がどちらも " +
                $"'{_columnName}_missing' になり衝突します。欠損値処理方法を「自動」に変更するか、" +
                $"データのカテゴリ値を見直してください。");
        }
    }

    /// <summary>
    /// The targets are ignored, so the result matches calling Fit directly.
    /// </summary>
    public void FitWithTarget(IEnumerable<object> values, IEnumerable<double> targets, string columnName)
    {
        // OneHotはターゲットを使わないので、通常のFitを呼ぶだけ
        Fit(values, columnName);
    }

    /// <summary>
    /// Unknown values, merged values, missing values and the N-1 reference category all give a
    /// one-hot part that is all zeros; only the missing flag can tell missing input apart.
    /// </summary>
    public double[] Transform(object value)
    {
        if (!_isFitted)
            throw new InvalidOperationException("Transformer is not fitted yet. Call Fit() first.");

        var strValue = ConvertToString(value);
        var isMissing = string.IsNullOrEmpty(strValue);

        // N-1エンコーディング使用時: 基準値（index 0）に該当するカテゴリ、未知カテゴリは
        // すべて0として、N-1次元のベクトルを出力する。
        var oneHotLength = UseNMinusOneEncoding
            ? Math.Max(0, _categories.Count - 1)
            : _categories.Count;
        var isMissingFlagEnabled =
            _missingValueStrategy == MissingValueStrategy.MissingFlag;
        // With a single kept category and N-1 encoding, the one-hot part has length 0, and the
        // vector is empty or holds only the flag.
        var vector = new double[oneHotLength + (isMissingFlagEnabled ? 1 : 0)];

        // The merged-set check comes before the lookup because merged categories are never in
        // _categories.
        if (!isMissing && !_aggregatedCategories.Contains(strValue!))
        {
            var index = _categories.IndexOf(strValue!);
            if (UseNMinusOneEncoding)
            {
                if (index > 0) // index 0 = 基準値はすべて0
                {
                    // Under N-1 encoding, category index i writes to vector slot i - 1; in the
                    // example, c at index 2 sets slot 1.
                    vector[index - 1] = 1.0;
                }
            }
            else if (index >= 0)
            {
                vector[index] = 1.0; // NULL/空文字・未知カテゴリ・集約済みカテゴリの場合はすべて0のまま
            }
        }

        if (isMissingFlagEnabled)
        {
            vector[vector.Length - 1] = isMissing ? 1.0 : 0.0;
        }

        return vector;
    }

    /// <summary>
    /// The names use the same Skip(1) rule as Transform, so each column name lines up with its
    /// vector slot.
    /// </summary>
    public string[] GetOutputColumnNames(string inputColumnName)
    {
        var names = (UseNMinusOneEncoding
            ? _categories.Skip(1)
            : _categories).Select(c => inputColumnName + "_" + c).ToList();

        if (_missingValueStrategy == MissingValueStrategy.MissingFlag)
        {
            names.Add(inputColumnName + "_missing");
        }

        return names.ToArray();
    }

    /// <summary>
    /// Categories are copied in their fitted order, so the reference category stays first, which
    /// SetStats needs in order to rebuild the N-1 layout.
    /// </summary>
    public ColumnStats GetStats()
    {
        var stats = new ColumnStats
        {
            TransformationType = TransformationType.OneHot,
            Categories = [.. _categories],
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };

        // 低頻度カテゴリ集約情報を追加（下位η%クリップ・最大カテゴリ数・最小頻度のいずれかが使用された場合）
        if (_minCategoryFrequency.HasValue
            || _maxCategories.HasValue
            || _coverageRatio.HasValue
            || _aggregatedCategories.Count > 0)
        {
            // FinalCategoryCount counts every entry in _categories, including the N-1 reference
            // category that has no output column.
            stats.LowFrequencyAggregation = new LowFrequencyAggregationInfo
            {
                FrequencyThreshold = _minCategoryFrequency,
                MaxCategories = _maxCategories,
                CoverageRatio = _coverageRatio,
                AggregatedCategories = _aggregatedCategories.Count > 0 ? [.. _aggregatedCategories] : null,
                OriginalCategoryCount = _originalCategoryCount,
                FinalCategoryCount = _categories.Count
            };
        }

        return stats;
    }

    /// <summary>
    /// Rebuilds the fitted state from saved statistics. The saved category order decides which
    /// category is the reference.
    /// </summary>
    public void SetStats(ColumnStats stats)
    {
        var strategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(
            stats.MissingValueStrategy);
        MissingValueStrategyValidator.ValidateForCategorical(
            strategy, nameof(OneHotTransformer));
        _missingValueStrategy = strategy;

        _categories = stats.Categories ?? [];
        if (stats.OutputColumnNames != null && stats.OutputColumnNames.Count > 0)
        {
            var firstName = stats.OutputColumnNames[0];
            // Takes the text before the last underscore in the first output name as the input
            // column name.
            var lastIndex = firstName.LastIndexOf('_');
            if (lastIndex > 0)
            {
                _columnName = firstName.Substring(0, lastIndex);
            }
        }

        // 低頻度カテゴリ集約情報を復元
        if (stats.LowFrequencyAggregation != null)
        {
            _minCategoryFrequency = stats.LowFrequencyAggregation.FrequencyThreshold;
            _maxCategories = stats.LowFrequencyAggregation.MaxCategories;
            _coverageRatio = stats.LowFrequencyAggregation.CoverageRatio;
            // The merged set must be restored before the collision check below, because
            // UseNMinusOneEncoding, and so the set of categories that check inspects, depends on
            // whether this set is empty.
            _aggregatedCategories = stats.LowFrequencyAggregation.AggregatedCategories != null
                ? [.. stats.LowFrequencyAggregation.AggregatedCategories]
                : [];
            _originalCategoryCount = stats.LowFrequencyAggregation.OriginalCategoryCount;
        }
        else
        {
            _minCategoryFrequency = null;
            _maxCategories = null;
            _coverageRatio = null;
            _aggregatedCategories = [];
            // Without saved merge information, nothing counts as merged, so N-1 encoding applies
            // whenever categories exist.
            _originalCategoryCount = _categories.Count;
        }

        // The "missing" collision rule from Fit is checked again, because saved statistics can
        // combine the MissingFlag strategy with a "missing" category.
        EnsureNoMissingFlagCollision();
        _isFitted = true;
    }

    /// <summary>
    /// A null value becomes an empty string, which Fit skips and Transform treats as missing.
    /// </summary>
    private static string ConvertToString(object value) => value?.ToString() ?? string.Empty;
}
