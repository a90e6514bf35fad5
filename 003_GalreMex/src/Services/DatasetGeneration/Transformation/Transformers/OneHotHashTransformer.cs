/*
 * Encodes a categorical value as a fixed-length one-hot vector: it hashes the value's string form
 * into one of 2^numberOfBits buckets, so categories never seen during training still get a bucket.
 * No vocabulary is learned: Fit only records the column name and marks the transformer as fitted,
 * and Transform sets a single bucket to 1. When the MissingFlag strategy is selected, one extra
 * trailing element marks null or empty input. Both the number of bits and the strategy are saved
 * by GetStats and restored by SetStats, and these two values fix the output width.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.Transformation.Transformers;

/// <summary>
/// ハッシュOneHotトランスフォーマ
/// カテゴリ値をハッシュ化して固定長ビットベクトルに変換する
/// 新規カテゴリにも対応可能
/// </summary>
public class OneHotHashTransformer : ITransformer
{
    /// <summary>
    /// For categorical columns the constructor and SetStats allow only the values that
    /// MissingValueStrategyValidator accepts; only MissingFlag changes the output.
    /// </summary>
    private MissingValueStrategy? _missingValueStrategy;

    private int _numberOfBits;          // ビット数（出力ベクトルの長さ = 2^numberOfBits）
    private int _hashSpaceSize;         // ハッシュ空間のサイズ
    private string _columnName = string.Empty;
    private bool _isFitted;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="numberOfBits">ハッシュのビット数（1〜20、デフォルト10 = 1024次元）</param>
    /// <param name="missingValueStrategy">欠損値処理戦略（カテゴリ系: null/自動 または欠損フラグ列追加）</param>
    public OneHotHashTransformer(int numberOfBits = 10,
        MissingValueStrategy? missingValueStrategy = null)
    {
        // The limit of 20 caps the vector at 1,048,576 hash columns; the default of 10 gives 1024.
        if (numberOfBits < 1 || numberOfBits > 20)
            throw new ArgumentOutOfRangeException(nameof(numberOfBits),
                "numberOfBitsは1〜20の範囲で指定してください");

        MissingValueStrategyValidator.ValidateForCategorical(
            missingValueStrategy, nameof(OneHotHashTransformer));

        _numberOfBits = numberOfBits;
        // For example, 3 bits give 8 buckets, with indices 0 to 7.
        _hashSpaceSize = 1 << numberOfBits; // 2^numberOfBits
        _missingValueStrategy = missingValueStrategy;
    }

    public TransformationType Type => TransformationType.OneHotHash;
    public bool IsFitted => _isFitted;

    /// <summary>
    /// The values are ignored, so fitting on an empty sequence works the same as fitting on data.
    /// </summary>
    public void Fit(IEnumerable<object> values, string columnName)
    {
        _columnName = columnName;
        // ハッシュ化はステートレスなので、Fitで特に処理は不要
        _isFitted = true;
    }

    public void FitWithTarget(IEnumerable<object> values, IEnumerable<double> targets, string columnName)
    {
        // ハッシュ化はターゲットを使わない
        Fit(values, columnName);
    }

    /// <summary>
    /// The vector always has the same width, whatever the input is: 2^bits, plus one element when
    /// the missing flag is on.
    /// </summary>
    public double[] Transform(object value)
    {
        if (!_isFitted)
            throw new InvalidOperationException("Fit()を先に実行してください");

        var isMissingFlagEnabled =
            _missingValueStrategy == MissingValueStrategy.MissingFlag;
        var vector = new double[_hashSpaceSize + (isMissingFlagEnabled ? 1 : 0)];

        var strValue = value?.ToString();
        // Both null and an empty ToString result count as missing; whitespace does not and is
        // hashed like any other value.
        var isMissing = string.IsNullOrEmpty(strValue);

        if (!isMissing)
        {
            // Distinct categories can land in the same bucket, and the encoding cannot tell them
            // apart.
            var hash = ComputeHashBucket(strValue!);
            vector[hash] = 1.0;
        }

        // 欠損値の場合はハッシュ部分がすべて0のベクトルとなる

        if (isMissingFlagEnabled)
        {
            // The flag is always the last element, which matches the last name that
            // GetOutputColumnNames returns.
            vector[vector.Length - 1] = isMissing ? 1.0 : 0.0;
        }

        return vector;
    }

    /// <summary>
    /// Names are built from the current bit count, so they change if SetStats restores a different
    /// NumberOfBits.
    /// </summary>
    public string[] GetOutputColumnNames(string inputColumnName)
    {
        var isMissingFlagEnabled =
            _missingValueStrategy == MissingValueStrategy.MissingFlag;
        var names = new string[_hashSpaceSize + (isMissingFlagEnabled ? 1 : 0)];
        for (int i = 0; i < _hashSpaceSize; i++)
        {
            names[i] = $"{inputColumnName}_hash{i}";
        }
        if (isMissingFlagEnabled)
        {
            names[names.Length - 1] = inputColumnName + "_missing";
        }
        return names;
    }

    public ColumnStats GetStats()
    {
        return new ColumnStats
        {
            TransformationType = TransformationType.OneHotHash,
            NumberOfBits = _numberOfBits,
            MissingValueStrategy = _missingValueStrategy.ToConfigString(),
            OutputColumnNames = GetOutputColumnNames(_columnName).ToList()
        };
    }

    /// <summary>
    /// The strategy is checked before it is stored, so restoring a strategy that is invalid for
    /// categorical columns throws and leaves the previous strategy in place.
    /// </summary>
    public void SetStats(ColumnStats stats)
    {
        var strategy = MissingValueStrategyExtensions.ParseMissingValueStrategy(
            stats.MissingValueStrategy);
        MissingValueStrategyValidator.ValidateForCategorical(
            strategy, nameof(OneHotHashTransformer));
        _missingValueStrategy = strategy;

        // When NumberOfBits is absent, the width set by the constructor is kept.
        if (stats.NumberOfBits.HasValue)
        {
            _numberOfBits = stats.NumberOfBits.Value;
            _hashSpaceSize = 1 << _numberOfBits;
        }

        if (stats.OutputColumnNames != null && stats.OutputColumnNames.Count > 0)
        {
            // "workClass_hash0" -> "workClass"
            var firstName = stats.OutputColumnNames[0];
            var hashSuffix = "_hash0";
            // If the first name does not end with "_hash0", _columnName keeps its previous value.
            if (firstName.EndsWith(hashSuffix))
            {
                _columnName = firstName.Substring(0, firstName.Length - hashSuffix.Length);
            }
        }
        _isFitted = true;
    }

    /// <summary>
    /// ハッシュバケットを計算
    /// FNV-1a（32bit）で決定論的に求める
    /// </summary>
    private int ComputeHashBucket(string value)
    {
        // Each UTF-16 char is hashed, not each byte. Unlike string.GetHashCode, which varies from
        // one process to another, the result is the same in every run, so buckets chosen during
        // training match the ones used at inference.
        uint hash = 2166136261u; // FNV offset basis
        foreach (char c in value)
        {
            hash ^= c;
            hash *= 16777619u;   // FNV prime
        }
        // The modulo runs in unsigned arithmetic, so the result lies between 0 and 2^bits - 1 and
        // is a valid vector index.
        return (int)(hash % (uint)_hashSpaceSize);
    }
}
