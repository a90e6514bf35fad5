/*
 * Turns a training run's hardware figures into a coarse training_env payload made of a
 * memory-limit class, a parallelism band and a trainer family. TrainingEnvironmentContext carries
 * the raw figures, and TrainingEnvironmentPayload.Create reduces them so the payload holds only
 * those three strings.
 */
namespace GalreMex.Services.Telemetry;

public sealed class TrainingEnvironmentContext
{
    /// <param name="cpuCoreCount">論理コア数。</param>
    /// <param name="totalPhysicalMemoryBytes">搭載メモリ量 (バイト)。</param>
    /// <param name="perTrialMemoryMb">1 試行あたりのピークメモリ [MB]。</param>
    /// <param name="effectiveParallelism">学習で使われた並列数。</param>
    /// <param name="trainerId">使用した学習器の識別名 (例: LightGbmTrainer.TrainerName)。</param>
    /// <param name="isTorchSharpBased">TorchSharp ベースの MLP 学習器なら true。</param>
    public TrainingEnvironmentContext(
        int cpuCoreCount,
        long totalPhysicalMemoryBytes,
        double perTrialMemoryMb,
        int effectiveParallelism,
        string trainerId,
        bool isTorchSharpBased)
    {
        CpuCoreCount = cpuCoreCount;
        TotalPhysicalMemoryBytes = totalPhysicalMemoryBytes;
        PerTrialMemoryMb = perTrialMemoryMb;
        EffectiveParallelism = effectiveParallelism;
        // A null trainer id is stored as an empty string, which ClassifyTrainer maps to other
        // unless the TorchSharp flag is set.
        TrainerId = trainerId ?? string.Empty;
        IsTorchSharpBased = isTorchSharpBased;
    }

    /// <summary>論理コア数。</summary>
    public int CpuCoreCount { get; }

    /// <summary>搭載メモリ量 (バイト)。</summary>
    public long TotalPhysicalMemoryBytes { get; }

    /// <summary>1 試行あたりのピークメモリ [MB]。</summary>
    public double PerTrialMemoryMb { get; }

    /// <summary>学習で使われた並列数。</summary>
    public int EffectiveParallelism { get; }

    /// <summary>使用した学習器の識別名 (例: LightGbmTrainer.TrainerName)。</summary>
    public string TrainerId { get; }

    /// <summary>TorchSharp ベースの MLP 学習器なら true。</summary>
    public bool IsTorchSharpBased { get; }
}

public static class TrainingEnvironmentPayload
{
    /// <summary>
    /// <para>
    /// 使用可能コア数 (論理コア数 - 1、最低 1) と、搭載メモリの半分を 1 試行あたりの
    /// ピークメモリで割った並列上限を比べてメモリ制約の度合いを判定する。
    /// </para>
    /// <para>
    /// 並列上限がコア数以上なら no、コア数が並列上限の 2 倍以上なら severe、それ以外は mild。
    /// </para>
    /// </summary>
    public static IReadOnlyDictionary<string, object> Create(
        int cpuCoreCount,
        long totalPhysicalMemoryBytes,
        double perTrialMemoryMb,
        int effectiveParallelism,
        string trainerId,
        bool isTorchSharpBased)
    {
        // One core is held back, and 1 or fewer logical cores still give 1.
        int cores = Math.Max(1, cpuCoreCount - 1);
        int memoryBasedMax = CalculateMemoryBasedMaximum(totalPhysicalMemoryBytes, perTrialMemoryMb);
        // Example: 8 logical cores give 7, and 16384 MB with 2000 MB per trial gives floor(8192 /
        // 2000) = 4, so the ratio is 7 / 4 = 1.75 and the class is mild. With 3000 MB per trial
        // the limit is 2, the ratio is 3.5 and the class is severe.
        double usageRatio = (double)cores / memoryBasedMax;
        string memLimited = memoryBasedMax >= cores
            ? "no"
            : usageRatio >= 2.0
                ? "severe"
                : "mild";

        return new Dictionary<string, object>
        {
            ["mem_limited"] = memLimited,
            ["parallelism"] = BucketParallelism(effectiveParallelism),
            ["trainer"] = ClassifyTrainer(trainerId, isTorchSharpBased),
        };
    }

    private static int CalculateMemoryBasedMaximum(long totalPhysicalMemoryBytes, double perTrialMemoryMb)
    {
        if (totalPhysicalMemoryBytes <= 0 || perTrialMemoryMb <= 0)
        {
            // Unknown or zero inputs give a limit of 1, so any machine with more than one usable
            // core is then classed severe.
            return 1;
        }

        // Bytes are converted to MB with 1024 * 1024, and half of that memory is budgeted across
        // trials.
        double rawMax = Math.Floor(((totalPhysicalMemoryBytes / 1024.0 / 1024.0) * 0.5) / perTrialMemoryMb);
        // Clamping before the cast avoids int overflow, and the minimum of 1 keeps the division in
        // Create away from zero.
        return rawMax >= int.MaxValue
            ? int.MaxValue
            : Math.Max(1, (int)rawMax);
    }

    // 並列度は粗い帯に分けて送る。
    private static string BucketParallelism(int parallelism) => parallelism switch
    {
        <= 1 => "1",
        <= 3 => "2to3",
        <= 7 => "4to7",
        _ => "ge8",
    };

    private static string ClassifyTrainer(string trainerId, bool isTorchSharpBased)
    {
        if (isTorchSharpBased)
        {
            return "mlp";
        }

        // The match is a case-insensitive substring test, so any id that contains lightgbm counts.
        return trainerId?.Contains("lightgbm", StringComparison.OrdinalIgnoreCase) == true
            ? "lightgbm"
            : "other";
    }
}
