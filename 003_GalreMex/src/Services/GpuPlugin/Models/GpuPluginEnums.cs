namespace GalreMex.Services.GpuPlugin.Models;

/// <summary>学習ランタイムの配置状態。</summary>
public enum GpuPluginStatus
{
    NotInstalled,
    Installed,
    VersionMismatch,
    Corrupted
}

/// <summary>ダウンロード進捗の段階。</summary>
public enum GpuDownloadPhase
{
    Downloading,
    Extracting
}

/// <summary>動作確認の結果区分。</summary>
public enum GpuDiagnosticsStatus
{
    Ok,
    LibtorchRuntimeMissing,
    LibtorchRuntimeVersionMismatch,
    LibtorchRuntimeRestartRequired,
    CudaDriverMissing,
    CudaDriverTooOld,
    GpuNotSupported,
    ComputeFailed
}

/// <summary>実行デバイスの判定結果（<see cref="ExecutionDeviceSummary"/>）。</summary>
public enum ExecutionDeviceOutcome
{
    Unavailable,
    Cpu,
    Gpu,
    CudaAwaitingRestart,
    CudaVersionMismatch,
    GpuUnavailableButForced,
    Unknown
}
