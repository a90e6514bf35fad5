/*
 * Measures each feature's effect on the return rate by permutation. It evaluates a baseline once,
 * then shuffles each key's values among the rows holding that key. It re-evaluates through the
 * supplied callback and averages the drop from the baseline. Row dictionaries are mutated in place
 * and restored after every evaluation, so the callback must read these same rows. One seeded
 * Random drives all shuffles in key order, so the same seed, keys and rows repeat the same
 * shuffles.
 */
namespace GalreMex.Services.Backtest.ReturnContribution;

/// <summary>回収率寄与の算出エンジン（置換再評価）。寄与はベースライン回収率からのドロップ＝a_j</summary>
public sealed class ReturnContributionRunner
{
    /// <param name="featureRows">特徴行配列（値を書き換えて置換再評価する。終了時に元に戻す）</param>
    /// <param name="featureKeys">算出対象の特徴量キー名</param>
    /// <param name="evaluateReturnRate">置換後の特徴行を用いた回収率評価関数</param>
    /// <param name="permutationCount">シャッフル回数（各キーの寄与は平均値）</param>
    /// <param name="seed">シャッフル用乱数シード</param>
    /// <param name="progress">進捗通知</param>
    /// <param name="cancellationToken">キャンセル</param>
    public async Task<ReturnContributionRunResult> RunAsync(
        IReadOnlyList<Dictionary<string, object>> featureRows,
        IReadOnlyList<string> featureKeys,
        Func<CancellationToken, Task<double>> evaluateReturnRate,
        int permutationCount,
        int seed,
        IProgress<ReturnContributionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(featureRows);
        ArgumentNullException.ThrowIfNull(featureKeys);
        ArgumentNullException.ThrowIfNull(evaluateReturnRate);

        if (permutationCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(permutationCount), "permutationCount は 1 以上である必要があります。");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The baseline is evaluated once on the unmodified rows, and every drop below is measured
        // against it. A positive contribution means that shuffling lowered the return rate.
        var baseline = await evaluateReturnRate(cancellationToken).ConfigureAwait(false);

        var contributions = new Dictionary<string, float>();
        var rng = new Random(seed);

        var total = featureKeys.Count;
        var index = 0;

        foreach (var key in featureKeys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            index++;

            // Rows lacking the key are left out of the shuffle, so no value is ever moved into a
            // row that had none.
            var affected = new List<int>();
            for (var i = 0; i < featureRows.Count; i++)
            {
                if (featureRows[i].ContainsKey(key))
                {
                    affected.Add(i);
                }
            }

            // With zero or one row holding the key, a shuffle cannot change anything. The
            // contribution is then recorded as 0 without calling the evaluator.
            if (affected.Count > 1)
            {
                var originals = new object[affected.Count];
                for (var a = 0; a < affected.Count; a++)
                {
                    originals[a] = featureRows[affected[a]][key];
                }

                double dropSum = 0;
                for (var p = 0; p < permutationCount; p++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Fisher-Yates シャッフル（キーが存在する行間で値のみを置換。欠損キーの再分配はしない）
                    var shuffled = (object[])originals.Clone();
                    for (var i = shuffled.Length - 1; i > 0; i--)
                    {
                        // j is drawn from 0 to i inclusive, which gives an unbiased Fisher-Yates
                        // permutation. j may equal i, leaving that value in place.
                        var j = rng.Next(i + 1);
                        (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
                    }

                    for (var a = 0; a < affected.Count; a++)
                    {
                        featureRows[affected[a]][key] = shuffled[a];
                    }

                    try
                    {
                        var shuffledRate = await evaluateReturnRate(cancellationToken).ConfigureAwait(false);
                        dropSum += baseline - shuffledRate;
                    }
                    finally
                    {
                        // Restoring in finally puts the original values back even if evaluation
                        // throws or is cancelled. The next key and the caller therefore see
                        // unchanged rows.
                        for (var a = 0; a < affected.Count; a++)
                        {
                            featureRows[affected[a]][key] = originals[a];
                        }
                    }
                }

                // This is the mean drop over all permutations. For example, a baseline of 0.80
                // with shuffled rates of 0.70 and 0.75 gives (0.10 + 0.05) / 2 = 0.075.
                contributions[key] = (float)(dropSum / permutationCount);
            }
            else
            {
                contributions[key] = 0f;
            }

            // Reported once per key, including keys given a zero contribution.
            progress?.Report(new ReturnContributionProgress
            {
                CurrentFeatureIndex = index,
                TotalFeatures = total,
                CurrentFeatureKey = key,
                Message = $"回収率寄与を算出中: {key} ({index}/{total})",
            });
        }

        return new ReturnContributionRunResult
        {
            BaselineReturnRate = baseline,
            Contributions = contributions,
        };
    }
}

/// <summary>算出エンジン単体の結果（ベースライン回収率を併せて返す）</summary>
public sealed class ReturnContributionRunResult
{
    /// <summary>元の特徴量で評価したベースライン回収率</summary>
    public double BaselineReturnRate { get; init; }

    public IReadOnlyDictionary<string, float> Contributions { get; init; } = new Dictionary<string, float>();
}
