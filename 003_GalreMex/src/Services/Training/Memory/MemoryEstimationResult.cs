/*
 * Holds the phase-wise memory estimates from MemoryEstimator and derives from them a total, a
 * usage percentage against physical memory, warning and danger flags, and display text. The total
 * is the larger of the data-preparation peak and the training side (cache base plus parallel
 * training); the percentage is 0 when physical memory is not positive.
 */
namespace GalreMex.Services.Training.Memory;

/// <summary>
/// メモリ推定結果
/// </summary>
public class MemoryEstimationResult
{
    /// <summary>
    /// When false, CacheBaseMB is left out of the training side; e.g. prep 300, cache 200, parallel
    /// 150 gives 350 when true and 300 when false.
    /// </summary>
    public bool IncludeCacheBaseInTotal { get; set; } = true;
    /// <summary>データ準備フェーズ推定ピーク（MB）</summary>
    public double DataPrepPeakMB { get; set; }

    /// <summary>学習フェーズ並列学習時推定メモリ（MB）</summary>
    public double TrainingParallelMB { get; set; }

    /// <summary>共通キャッシュベース推定メモリ（MB）</summary>
    public double CacheBaseMB { get; set; }

    /// <summary>フェーズ別推定の最大値（MB）</summary>
    public double TotalEstimatedMB => Math.Max(
        DataPrepPeakMB,
        (IncludeCacheBaseInTotal ? CacheBaseMB : 0) + TrainingParallelMB
    );

    /// <summary>最終展開カラム数</summary>
    public int ExpandedColumnCount { get; set; }

    /// <summary>物理メモリ総量（MB）</summary>
    public double AvailablePhysicalMemoryMB { get; set; }

    /// <summary>使用率（0-100+）</summary>
    public double MemoryUsagePercent => AvailablePhysicalMemoryMB > 0
        ? TotalEstimatedMB / AvailablePhysicalMemoryMB * 100.0
        : 0;

    /// <summary>80%超で警告表示</summary>
    public bool IsWarning => MemoryUsagePercent > 80.0;

    /// <summary>100%超で危険表示</summary>
    public bool IsDanger => MemoryUsagePercent > 100.0;

    /// <summary>表示用テキスト</summary>
    public string DisplayText => $"推定メモリ: {TotalEstimatedMB:N0} MB ({MemoryUsagePercent:F0}%)";
}
