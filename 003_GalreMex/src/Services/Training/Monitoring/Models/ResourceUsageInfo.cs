/*
 * One monitoring sample set only at construction: system and process CPU percentages, physical
 * memory figures, and the swap rate with its paging flag.
 */
namespace GalreMex.Services.Training.Monitoring.Models;

/// <summary>
/// ある時点のCPU・メモリ使用状況
/// </summary>
public class ResourceUsageInfo
{
    public double SystemCpuUsagePercent { get; init; }
    public double ProcessCpuUsagePercent { get; init; }
    public double SystemMemoryUsagePercent { get; init; }
    public long SystemMemoryUsageBytes { get; init; }
    public long TotalPhysicalMemoryBytes { get; init; }
    public long ProcessMemoryUsageBytes { get; init; }
    /// <summary>
    /// Divides by 1024³, so 2,147,483,648 bytes reads as 2.0.
    /// </summary>
    public double ProcessMemoryUsageGB => ProcessMemoryUsageBytes / (1024.0 * 1024.0 * 1024.0);

    /// <summary>スワップ入出力のページ数/秒（測れない環境では0）</summary>
    public double PagingRate { get; init; }

    /// <summary>ページングが多発しているか</summary>
    public bool IsPagingDetected { get; init; }
}
