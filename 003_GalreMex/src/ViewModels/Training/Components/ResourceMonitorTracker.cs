/*
 * Turns each ResourceUsageInfo snapshot into bindable CPU, memory and paging state, holding both
 * raw percentages for gauges and formatted strings for labels. UpdateResource overwrites every
 * property from the one snapshot it is given, and Reset puts each property back to the same value
 * as its field initializer. Because the properties come from ObservableProperty, a bound view is
 * only notified for values that actually change between snapshots.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Monitoring.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// リソースモニター表示状態を管理するコンポーネント実装。
/// </summary>
public partial class ResourceMonitorTracker : ObservableObject, IResourceMonitorTracker
{
    /// <summary>
    /// システム全体のCPU使用率。
    /// </summary>
    [ObservableProperty]
    private double _cpuUsagePercent;

    /// <summary>
    /// アプリ自身のCPU使用率。
    /// </summary>
    [ObservableProperty]
    private double _processCpuUsagePercent;

    /// <summary>
    /// CPU表示用文字列。
    /// </summary>
    [ObservableProperty]
    private string _cpuUsageDisplay = "0.0%";

    /// <summary>
    /// システム全体のメモリ使用率。
    /// </summary>
    [ObservableProperty]
    private double _memoryUsagePercent;

    /// <summary>
    /// アプリ自身のメモリ使用率。
    /// </summary>
    [ObservableProperty]
    private double _processMemoryUsagePercent;

    /// <summary>
    /// メモリ表示用文字列。
    /// </summary>
    [ObservableProperty]
    private string _memoryUsageDisplay = "0.00 GB / 0.00 GB";

    /// <summary>
    /// ページング警告の表示文字列。
    /// </summary>
    [ObservableProperty]
    private string _pagingWarningDisplay = string.Empty;

    /// <summary>
    /// ページング警告を表示すべきか否か。
    /// </summary>
    [ObservableProperty]
    private bool _showPagingWarning;

    /// <inheritdoc />
    public void UpdateResource(ResourceUsageInfo info)
    {
        CpuUsagePercent = info.SystemCpuUsagePercent;
        ProcessCpuUsagePercent = info.ProcessCpuUsagePercent;
        // F1 rounds to one decimal, so a system load of 37.46 and an app load of 2.04 show as
        // "37.5% (アプリ: 2.0%)".
        CpuUsageDisplay = $"{info.SystemCpuUsagePercent:F1}% (アプリ: {info.ProcessCpuUsagePercent:F1}%)";

        MemoryUsagePercent = info.SystemMemoryUsagePercent;
        // The app's share of physical memory is worked out here from byte counts; with 2 GiB used
        // out of 16 GiB this gives 12.5. A total of zero yields 0.0 instead of dividing by zero.
        ProcessMemoryUsagePercent = info.TotalPhysicalMemoryBytes > 0 
            ? info.ProcessMemoryUsageBytes / (double)info.TotalPhysicalMemoryBytes * 100.0 
            : 0.0;
            
        // Dividing by 1024³ gives GiB, so 8589934592 bytes displays as 8.00.
        double systemMemGb = info.SystemMemoryUsageBytes / (1024.0 * 1024.0 * 1024.0);
        double totalMemGb = info.TotalPhysicalMemoryBytes / (1024.0 * 1024.0 * 1024.0);
        // The app figure is taken from the snapshot's own GB value as provided, not converted from
        // bytes here.
        double procMemGb = info.ProcessMemoryUsageGB;
        MemoryUsageDisplay = $"{systemMemGb:F2} / {totalMemGb:F2} GB (アプリ: {procMemGb:F2} GB)";

        // The flag and its text are always set together, so the warning is visible only while it
        // has text. F0 rounds the paging rate to a whole number.
        if (info.IsPagingDetected)
        {
            ShowPagingWarning = true;
            PagingWarningDisplay = $"ページング発生中（{info.PagingRate:F0} Pages/sec）";
        }
        else
        {
            ShowPagingWarning = false;
            PagingWarningDisplay = string.Empty;
        }
    }

    /// <inheritdoc />
    public void Reset()
    {
        CpuUsagePercent = 0.0;
        ProcessCpuUsagePercent = 0.0;
        // This reset text is shorter than the format UpdateResource writes and only shows a bare
        // percentage until the next update.
        CpuUsageDisplay = "0.0%";
        MemoryUsagePercent = 0.0;
        ProcessMemoryUsagePercent = 0.0;
        MemoryUsageDisplay = "0.00 GB / 0.00 GB";
        ShowPagingWarning = false;
        PagingWarningDisplay = string.Empty;
    }
}
