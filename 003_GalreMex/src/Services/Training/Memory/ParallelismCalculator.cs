namespace GalreMex.Services.Training.Memory;

/// <summary>
/// 利用可能メモリと CPU コア数から、チューニングの並列度を決める
/// </summary>
public static class ParallelismCalculator
{
    /// <summary>
    /// 並列学習に回してよい利用可能メモリの割合（残りは OS・UI・データ準備用）
    /// </summary>
    internal const double MemoryBudgetRatio = 0.7;

    /// <summary>
    /// 現在の利用可能な物理メモリ（バイト）。取得できない場合は 0。
    /// </summary>
    public static long GetAvailableMemoryBytes()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            // TotalAvailableMemoryBytes is the memory the process may use (physical memory or a
            // container limit) and MemoryLoadBytes is what is in use now; before the first GC both
            // can be 0, which callers treat as unknown.
            var available = info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
            return Math.Max(0, available);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// 推奨並列度を計算する。
    /// 利用可能メモリの <see cref="MemoryBudgetRatio"/> 以内に収まる試行数と CPU コア数の小さい方で、最低 1。
    /// </summary>
    /// <param name="perTrialMemoryMB">1 試行あたりの推定メモリ（MB）</param>
    /// <param name="availableMemoryBytes">利用可能メモリ（バイト、0 以下は不明）</param>
    /// <param name="cpuCoreCount">CPU コア数</param>
    public static int CalculateRecommendedParallelism(double perTrialMemoryMB, long availableMemoryBytes, int cpuCoreCount)
    {
        var coreLimit = Math.Max(1, cpuCoreCount);

        // Unknown memory or an unknown per-trial size leaves only the core limit. Example: 16 GB
        // free and 2,000 MB per trial give 16384 × 0.7 / 2000 = 5 trials on 8 cores.
        if (availableMemoryBytes <= 0 || !double.IsFinite(perTrialMemoryMB) || perTrialMemoryMB <= 0)
        {
            return coreLimit;
        }

        var budgetMB = availableMemoryBytes / (1024.0 * 1024.0) * MemoryBudgetRatio;
        var memoryLimit = (int)Math.Min(int.MaxValue, Math.Floor(budgetMB / perTrialMemoryMB));

        return Math.Clamp(memoryLimit, 1, coreLimit);
    }
}
