/*
 * Samples CPU, memory and swap activity once a second and raises ResourceUpdated with the result.
 * Start records a baseline of process CPU time, system idle and total ticks, and swap page counts,
 * then starts a timer. Each Tick computes rates from the difference to that baseline and stores
 * its own readings as the next baseline. One lock guards the timer and all baseline fields, and
 * the event is raised outside it. System figures come from kernel32 on Windows and /proc on Linux,
 * with the GC memory view as fallback.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GalreMex.Services.Training.Monitoring.Models;

namespace GalreMex.Services.Training.Monitoring;

/// <summary>
/// <see cref="IResourceMonitorService"/> の実装（1秒ごとに測定）。
/// システム全体の値は Windows では kernel32、Linux では /proc から読む。
/// </summary>
public sealed class ResourceMonitorService : IResourceMonitorService
{
    /// <summary>これを超えるスワップ入出力（ページ/秒）をページング発生とみなす</summary>
    private const double PagingThreshold = 100;

    private readonly object _lock = new();
    private Timer? _timer;
    private DateTime _lastTime;
    private TimeSpan _lastProcessCpu;
    /// <summary>
    /// Null when system CPU times could not be read; the system percentage then falls back to the
    /// process value.
    /// </summary>
    private (ulong idle, ulong total)? _lastSystemCpu;
    /// <summary>
    /// Cumulative pswpin plus pswpout count from the last sample, or null where /proc/vmstat is
    /// missing.
    /// </summary>
    private long? _lastSwapPages;

    public event EventHandler<ResourceUsageInfo>? ResourceUpdated;

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while running is ignored and keeps the existing baseline.
            if (_timer != null) return;
            _lastTime = DateTime.UtcNow;
            using (var process = Process.GetCurrentProcess()) _lastProcessCpu = process.TotalProcessorTime;
            _lastSystemCpu = ReadSystemCpuTimes();
            _lastSwapPages = ReadSwapPages();
            // The first tick fires one second after this baseline is taken.
            _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // A callback already queued then finds _timer null in Tick and returns without raising
            // the event.
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void Dispose() => Stop();

    private void Tick()
    {
        ResourceUsageInfo info;
        lock (_lock)
        {
            if (_timer == null) return;
            var now = DateTime.UtcNow;
            // The 1 ms floor avoids dividing by zero when two ticks read the same clock value.
            var seconds = Math.Max((now - _lastTime).TotalSeconds, 1e-3);
            using var process = Process.GetCurrentProcess();
            var processCpu = process.TotalProcessorTime;
            // Process CPU time is summed over all cores, so it is divided by the core count. For
            // example, 4 s of CPU in 1 s on 8 cores gives 50%.
            var processPercent = (processCpu - _lastProcessCpu).TotalSeconds / seconds / Environment.ProcessorCount * 100.0;

            var systemCpu = ReadSystemCpuTimes();
            var systemPercent = processPercent;
            // Only a strictly growing total gives a usable difference; otherwise the process
            // percentage stands in.
            if (systemCpu is { } cur && _lastSystemCpu is { } prev && cur.total > prev.total)
            {
                // Busy share is 1 minus the idle delta over the total delta, so 200 idle ticks out
                // of 1,000 gives 80%.
                systemPercent = (1.0 - (double)(cur.idle - prev.idle) / (cur.total - prev.total)) * 100.0;
            }

            var swapPages = ReadSwapPages();
            // The rate needs two readings. If either is missing it is 0, so IsPagingDetected stays
            // false.
            var pagingRate = swapPages.HasValue && _lastSwapPages.HasValue
                ? (swapPages.Value - _lastSwapPages.Value) / seconds
                : 0.0;

            var (total, available) = ReadPhysicalMemory();
            var used = Math.Max(0, total - available);
            // Both percentages are clamped to 0–100, so sampling skew cannot show values outside
            // that range.
            info = new ResourceUsageInfo
            {
                SystemCpuUsagePercent = Math.Clamp(systemPercent, 0, 100),
                ProcessCpuUsagePercent = Math.Clamp(processPercent, 0, 100),
                TotalPhysicalMemoryBytes = total,
                SystemMemoryUsageBytes = used,
                SystemMemoryUsagePercent = total > 0 ? used * 100.0 / total : 0,
                ProcessMemoryUsageBytes = process.WorkingSet64,
                PagingRate = pagingRate,
                IsPagingDetected = pagingRate > PagingThreshold
            };

            // These readings become the next baseline. A null system or swap reading clears that
            // baseline, so the next tick uses the fallbacks again.
            _lastTime = now;
            _lastProcessCpu = processCpu;
            _lastSystemCpu = systemCpu;
            _lastSwapPages = swapPages;
        }

        try
        {
            // Raised on the timer thread. A throwing handler is logged rather than escaping the
            // timer callback.
            ResourceUpdated?.Invoke(this, info);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[ResourceMonitorService] ResourceUpdated 購読者で例外が発生しました");
        }
    }

    private static (ulong idle, ulong total)? ReadSystemCpuTimes()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On failure the method returns null, and Tick uses the process percentage
                // instead.
                if (!GetSystemTimes(out var idle, out var kernel, out var user)) return null;
                // kernel time includes idle time
                return (idle, kernel + user);
            }
            if (File.Exists("/proc/stat"))
            {
                // The first line aggregates all CPUs. After its label is skipped, every field is
                // summed to give the total tick count.
                var parts = File.ReadLines("/proc/stat").First()
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
                // idle + iowait
                return (parts[3] + (parts.Length > 4 ? parts[4] : 0), parts.Aggregate(0UL, (a, b) => a + b));
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
        }
        // Reached on other platforms and on read, parse or permission errors.
        return null;
    }

    private static long? ReadSwapPages()
    {
        try
        {
            // Without /proc/vmstat, swap activity is reported as unknown.
            if (!File.Exists("/proc/vmstat")) return null;
            long pages = 0;
            foreach (var line in File.ReadLines("/proc/vmstat"))
            {
                // The trailing space stops keys that merely begin with these names from matching,
                // and swap-in and swap-out are added so the rate covers both directions.
                if (line.StartsWith("pswpin ", StringComparison.Ordinal) || line.StartsWith("pswpout ", StringComparison.Ordinal))
                    pages += long.Parse(line.AsSpan(line.IndexOf(' ') + 1));
            }
            return pages;
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static (long total, long available) ReadPhysicalMemory()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The API requires dwLength to hold the structure size before the call.
                var status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                // If the call fails, control falls through to the GC-based fallback.
                if (GlobalMemoryStatusEx(ref status)) return ((long)status.ullTotalPhys, (long)status.ullAvailPhys);
            }
            else if (File.Exists("/proc/meminfo"))
            {
                long total = 0, available = 0;
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // meminfo values are in kB, so they are multiplied by 1024 to give bytes.
                    if (parts[0] == "MemTotal:") total = long.Parse(parts[1]) * 1024;
                    else if (parts[0] == "MemAvailable:") available = long.Parse(parts[1]) * 1024;
                }
                // Returned even if a key is absent, in which case that value stays 0.
                return (total, available);
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
        }
        // Fallback for other platforms, failed calls and read errors: the memory the process may
        // use, and that amount minus the current load.
        var gcInfo = GC.GetGCMemoryInfo();
        return (gcInfo.TotalAvailableMemoryBytes, Math.Max(0, gcInfo.TotalAvailableMemoryBytes - gcInfo.MemoryLoadBytes));
    }

    /// <summary>
    /// Field order and sizes follow the Win32 MEMORYSTATUSEX layout that GlobalMemoryStatusEx
    /// fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// Each FILETIME output is read directly as a 64-bit count of 100 ns ticks.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);
}
