/*
 * Declares the telemetry sender and one payload provider or reporter for each environment event,
 * and implements the hardware provider. Payloads are string-keyed dictionaries of the same type
 * that SendAsync accepts.
 */
namespace GalreMex.Services.Telemetry;

/// <summary>計測イベントの送信（best-effort）。</summary>
public interface ITelemetryClient
{
    /// <summary>イベントを送る。送らなかった・失敗した場合は false。</summary>
    Task<bool> SendAsync(string eventName, IReadOnlyDictionary<string, object>? payload, CancellationToken ct = default);
}

/// <summary>JV-Link の利用環境（<c>jvlink_env</c>）。</summary>
public interface IJvLinkEnvironmentProvider
{
    Task<IReadOnlyDictionary<string, object>> GetPayloadAsync(CancellationToken ct = default);
}

/// <summary>ハードウェア環境（<c>hardware_env</c>）。</summary>
public interface IHardwareEnvironmentProvider
{
    Task<IReadOnlyDictionary<string, object>> GetPayloadAsync(CancellationToken ct = default);
}

/// <summary>学習開始時の実行環境（<c>training_env</c>）。</summary>
public interface ITrainingEnvironmentTelemetryReporter
{
    Task ReportAsync(TrainingEnvironmentContext context, CancellationToken ct = default);
}

/// <summary>CPU・メモリ・OS の概要を集める。個人を特定する値は含めない。</summary>
public sealed class HardwareEnvironmentProvider : IHardwareEnvironmentProvider
{
    public Task<IReadOnlyDictionary<string, object>> GetPayloadAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Memory comes from the GC's total available bytes, cut to whole megabytes by integer
        // division. For example, 17179869184 bytes gives 16384.
        IReadOnlyDictionary<string, object> payload = new Dictionary<string, object>
        {
            ["cpu_cores"] = Environment.ProcessorCount,
            ["total_memory_mb"] = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
            ["os_version"] = Environment.OSVersion.VersionString,
            ["is_64bit_os"] = Environment.Is64BitOperatingSystem,
        };
        // Cancellation is checked only once, before the payload is built. The work itself is
        // synchronous, so the result is returned as an already completed task.
        return Task.FromResult(payload);
    }
}
