using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Memory;

/// <summary>
/// OAIデータのカラム構成と変換設定から、学習時のメモリ使用量を推定する。
/// </summary>
public static class MemoryEstimator
{
    // 明示的な NumberOfBits が無い場合に OneHotHash の展開カラム数算出に使う既定ビット数。
    private const int DefaultHashBits = 10;
    /// <summary>
    /// ML.NET の学習パイプラインで float 値の理論バイト数に掛けるオーバーヘッド係数。
    /// </summary>
    internal const double MlNetCacheOverheadFactor = 2.5;

    /// <summary>
    /// OneHotHash + MissingFlag + NormalizeLog 等の特徴量変換を反映した展開カラム数を計算する。
    /// ユニーク値数が不明な OneHot カラムがある場合は null を返す。
    /// </summary>
    public static int? CalculateExpandedColumnCount(
        IReadOnlyList<OaiColumnInfo> columnInfos,
        IReadOnlyDictionary<string, TransformationConfig> transformations)
    {
        // The result is the feature width after transforms. Columns that are not features (identifiers) are skipped,
        // and columns with no transform count as one column.
        var expanded = 0;
        static int EffectiveHashBits(TransformationConfig config) =>
            config.NumberOfBits.GetValueOrDefault(DefaultHashBits);

        foreach (var col in columnInfos)
        {
            if (col.Role != ColumnRole.Feature)
                continue;

            // Lookup is by exact column name, so a transform keyed under a different name is
            // ignored and the column counts as one.
            if (!transformations.TryGetValue(col.Name, out var transform))
            {
                // Transformation設定がないカラムはそのまま1カラム
                expanded++;
                continue;
            }

            switch (transform.Type)
            {
                case TransformationType.OneHot:
                    // An unknown cardinality makes the whole estimate impossible, so the method
                    // returns null rather than a partial count.
                    if (col.UniqueValueCount is not { } cardinality)
                        return null;

                    if (transform.CoverageRatio is { } coverage)
                    {
                        // Coverage is rounded up. For example, 37 categories at coverage 0.9 gives
                        // ceil(33.3) = 34, which is then capped by MaxCategories if set.
                        var coverageCount = (int)Math.Ceiling(cardinality * coverage);
                        if (transform.MaxCategories is { } maxCategories)
                            coverageCount = Math.Min(coverageCount, maxCategories);

                        expanded += coverageCount;
                    }
                    else if (transform.MaxCategories is { } maxCat)
                    {
                        // MaxCategoriesが設定されていればそのまま
                        expanded += Math.Min(cardinality, maxCat);
                    }
                    else if (transform.MinCategoryFrequency is not null)
                    {
                        // MinCategoryFrequencyは閾値フィルタ。
                        // 推定困難なので、ユニーク値数（上限）を使用
                        expanded += cardinality;
                    }
                    else
                    {
                        // フルOneHot: 各カテゴリに1カラム（最後のカテゴリはドロップされるが安全側）
                        expanded += Math.Max(0, cardinality - 1);
                    }
                    break;

                case TransformationType.OneHotHash:
                {
                    var bits = EffectiveHashBits(transform);
                    // A hashed column widens to 2^bits slots. The default of 10 bits gives 1024
                    // columns. A bits value of 31 or more would overflow the shift.
                    expanded += 1 << bits;
                    break;
                }

                default:
                    // その他の変換は1カラム
                    expanded++;
                    break;
            }

            // MissingFlag追加分
            var strategy = transform.MissingValueStrategy.ParseMissingValueStrategy();
            // The missing-value flag adds one more column on top of whatever the transform
            // produced, whatever the transform type.
            if (strategy == MissingValueStrategy.MissingFlag)
                expanded++;
        }

        return expanded;
    }

    /// <summary>
    /// メモリを推定する（自動計算のみ、実測なし）
    /// </summary>
    public static MemoryEstimationResult? Estimate(
        int recordCount,
        IReadOnlyList<OaiColumnInfo> columnInfos,
        IReadOnlyDictionary<string, TransformationConfig> transformations,
        int parallelism,
        double trainRatio,
        long totalPhysicalMemoryBytes,
        double validationRatio = 0.2)
    {
        var expandedColumnCount = CalculateExpandedColumnCount(columnInfos, transformations);
        if (expandedColumnCount is null)
            return null;
        // Data-prep uses raw column count, while the cache terms use expanded width. For example,
        // 100,000 rows × 50 columns × 160 B ≈ 763 MB, plus 50 gives about 813 MB.
        var explanatoryColumnCount = columnInfos.Count(c => c.Role == ColumnRole.Feature);

        // Phase 1: データ準備ピーク（1セルあたり160バイト + 固定50MB）
        var dataPrepMB = (double)recordCount * explanatoryColumnCount * 160d / (1024.0 * 1024.0) + 50;

        // 共通キャッシュ: train + validation 分の float 値 × オーバーヘッド係数
        var cacheMB = recordCount * (trainRatio + validationRatio) * expandedColumnCount.Value * 4d
            * MlNetCacheOverheadFactor / (1024.0 * 1024.0);

        // 並列学習: 並列度 × train 分の float 値 × オーバーヘッド係数
        var parallelMB = parallelism * (recordCount * trainRatio) * expandedColumnCount.Value * 4d
            * MlNetCacheOverheadFactor / (1024.0 * 1024.0);

        // The physical total is converted to MB here. When it is 0, MemoryUsagePercent reports 0
        // instead of dividing by zero.
        var physMB = totalPhysicalMemoryBytes / (1024.0 * 1024.0);

        return new MemoryEstimationResult
        {
            DataPrepPeakMB = dataPrepMB,
            CacheBaseMB = cacheMB,
            TrainingParallelMB = parallelMB,
            ExpandedColumnCount = expandedColumnCount.Value,
            AvailablePhysicalMemoryMB = physMB,
        };
    }

    /// <summary>
    /// 単一trialが訓練split上で使う見込みメモリをMB単位で推定する。
    /// </summary>
    public static double EstimatePerTrialMemoryMB(int recordCount, int expandedFeatureCount, double trainRatio)
    {
        // Width × rows × 4 bytes per float. For example, 100,000 rows × 0.8 × 1,000 features gives
        // about 305 MB, which × 2.5 is about 763 MB.
        double floatBytes = recordCount * trainRatio * expandedFeatureCount * 4d;
        return floatBytes / (1024.0 * 1024.0) * MlNetCacheOverheadFactor;
    }

    /// <summary>
    /// 訓練splitの行数を使って、各trialが訓練中に参照する見込みメモリをMB単位で推定する。
    /// </summary>
    public static double EstimatePerTrialMemoryMB(long trainingRowCount, int expandedFeatureCount)
    {
        // Non-positive inputs give 0 rather than a negative or meaningless size.
        if (trainingRowCount <= 0 || expandedFeatureCount <= 0)
            return 0.0;

        double floatBytes = (double)trainingRowCount * expandedFeatureCount * 4.0;
        return floatBytes / (1024.0 * 1024.0) * MlNetCacheOverheadFactor;
    }

    /// <summary>
    /// メモリ使用量を減らすヒントメッセージを返す
    /// </summary>
    public static List<string> GetReductionHints(MemoryEstimationResult result, int currentParallelism)
    {
        var hints = new List<string>();

        // The 1/N figure assumes the training term scales linearly with parallelism, as in
        // Estimate's parallelMB.
        if (currentParallelism > 1)
            hints.Add($"並列度を下げる（現在: {currentParallelism} → 1にすると学習メモリが約1/{currentParallelism}に）");

        if (result.ExpandedColumnCount > 500)
            hints.Add("高カーディナリティカラムをOneHotHashに変更（展開カラム数を削減）");

        // The thresholds are not exclusive. Above 500 columns both hints are returned.
        if (result.ExpandedColumnCount > 100)
            hints.Add("MaxCategories を設定してOneHotの展開カラム数を制限");

        return hints;
    }
}
