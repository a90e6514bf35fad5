/*
 * Decides, stage by stage, whether training can use the requested libtorch runtime, and returns
 * the first failing stage as a GpuDiagnosticsResult status with a Japanese user message.
 * RunDiagnosticsAsync first checks the plugin manager's install status. For CPU it then checks
 * only the restart snapshot. For CUDA it runs the optional driver-version probe, the restart
 * snapshot, a live nvidia-smi query and finally the optional CUDA availability probe. Only the
 * last two stages carry the GPU name, VRAM and driver version into results. Cancellation from the
 * token propagates, while probe and process failures become result statuses.
 */
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin.Models;
using GalreMex.Services.Training.Trainers;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// 学習診断で GPU 加速可否を段階別に判定する <see cref="IGpuDiagnosticsService"/> 実装。
/// 配置 (<see cref="IGpuPluginManager"/>) → ドライバ → 再起動要否 → nvidia-smi → CUDA 利用可否の順に確認する。
/// 致命的失敗でもアプリ本体を止めないよう例外はログに留めて結果に格納する。
/// </summary>
public class GpuDiagnosticsService : IGpuDiagnosticsService
{
    private readonly IGpuPluginManager _pluginManager;
    /// <summary>
    /// CUDA 利用可否を確認するプローブ。null の場合は CUDA 利用不可として扱う。
    /// </summary>
    private readonly IDeviceInfoProvider? _deviceInfoProvider;
    /// <summary>CUDA ドライバ能力の確認手段 (nvidia-smi)。null でこの確認をスキップする。</summary>
    private readonly ICudaDriverProbe? _driverProbe;
    /// <summary>runtime 要件の CUDA バージョン。</summary>
    private readonly int _minimumDriverCudaVersion;
    /// <summary>runtime ロード状態 snapshot。試験で固定するための seam。</summary>
    private readonly Func<RuntimeKind, bool?> _processRuntimeSnapshotProvider;

    /// <param name="pluginManager">学習ランタイムの配置状況を取得する経路 (必須)。</param>
    /// <param name="deviceInfoProvider">CUDA 利用可否のプローブ (null = 利用不可扱い)。</param>
    /// <param name="driverProbe">nvidia-smi 直接呼出しの CUDA 能力確認経路。<paramref name="minimumDriverCudaVersion"/>
    /// と併用 (null でスキップ)。</param>
    /// <param name="minimumDriverCudaVersion">runtime 要件の CUDA 版。既定は 12000。</param>
    public GpuDiagnosticsService(
        IGpuPluginManager pluginManager,
        IDeviceInfoProvider? deviceInfoProvider = null,
        ICudaDriverProbe? driverProbe = null,
        int minimumDriverCudaVersion = CudaDriverRequirement.DefaultMinimumCudaVersion,
        Func<RuntimeKind, bool?>? processRuntimeSnapshotProvider = null)
    {
        // Only the plugin manager is required; a null device provider or driver probe turns its
        // stage into a negative answer or a skip.
        _pluginManager = pluginManager ?? throw new ArgumentNullException(nameof(pluginManager));
        _deviceInfoProvider = deviceInfoProvider;
        _driverProbe = driverProbe;
        _minimumDriverCudaVersion = minimumDriverCudaVersion;
        // Without an injected function the static LibtorchRuntimeInventory.ProcessCanUseAtStartup
        // answers the restart question; passing a function lets tests fix the answer per runtime.
        _processRuntimeSnapshotProvider = processRuntimeSnapshotProvider ?? LibtorchRuntimeInventory.ProcessCanUseAtStartup;
    }

    /// <summary>後方互換 CUDA overload。</summary>
    public Task<GpuDiagnosticsResult> RunDiagnosticsAsync(CancellationToken ct = default)
        => RunDiagnosticsAsync(RuntimeKind.Cuda, ct);

    public async Task<GpuDiagnosticsResult> RunDiagnosticsAsync(RuntimeKind runtime, CancellationToken ct = default)
    {
        var pluginInfo = await _pluginManager.GetCurrentInfoAsync(runtime, ct).ConfigureAwait(false);
        // Any runtime other than Cpu is labelled libtorch-cuda in the messages.
        var runtimeName = runtime == RuntimeKind.Cpu ? "libtorch-cpu" : "libtorch-cuda";

        // A version mismatch is tested before missing files and reports both the installed and
        // expected versions; statuses other than mismatch, not installed and corrupted fall
        // through to the later stages.
        if (pluginInfo.Status == GpuPluginStatus.VersionMismatch)
        {
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.LibtorchRuntimeVersionMismatch,
                null,
                null,
                null,
                $"学習ランタイム ({runtimeName}) のバージョンが違います " +
                $"(配置済み: {pluginInfo.InstalledVersion} / 必要: {pluginInfo.ExpectedVersion})。" +
                "「ダウンロード / 更新」で更新し、アプリを再起動してください。");
        }

        // Corrupted and NotInstalled share the LibtorchRuntimeMissing status and differ only in
        // the wording of the reason.
        if (pluginInfo.Status is GpuPluginStatus.NotInstalled or GpuPluginStatus.Corrupted)
        {
            // ユーザー向けには専門用語を避け「未配置 → ダウンロードしてください」の簡潔な日本語にする。
            var reason = pluginInfo.Status == GpuPluginStatus.Corrupted
                ? $"学習ランタイム ({runtimeName}) のファイルが揃っていません。"
                : $"学習ランタイム ({runtimeName}) が未配置です。";
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.LibtorchRuntimeMissing,
                null,
                null,
                null,
                reason + "「ダウンロード / 更新」でダウンロードしてください。");
        }

        // The CPU runtime needs no NVIDIA hardware, so it returns here before any driver or
        // nvidia-smi stage; an installed libtorch-cpu whose snapshot is not false gets Ok with the
        // fixed device label.
        if (runtime == RuntimeKind.Cpu)
        {
            // CPU 版はこの時点で使用可。再起動が必要なら再起動要求、なければ正常。
            return RestartRequiredIfNeeded(runtime, runtimeName) ?? new GpuDiagnosticsResult(GpuDiagnosticsStatus.Ok, "CPU (libtorch-cpu)", null, null, null);
        }

        // Driver capability is checked before the restart snapshot, so an outdated driver is
        // reported even when a restart is also pending.
        var driverCheck = CheckCudaDriver();
        if (driverCheck is not null)
        {
            return driverCheck;
        }

        var restartCheck = RestartRequiredIfNeeded(runtime, runtimeName);
        if (restartCheck is not null)
        {
            return restartCheck;
        }

        // Reached only when the runtime is installed and the snapshot does not demand a restart;
        // the tuple's error text is used only when the query fails.
        var (nvidiaAvailable, gpuName, vramMb, driverVer, smiErr) = await TryQueryNvidiaSmiAsync(ct).ConfigureAwait(false);

        // Every nvidia-smi failure, including a missing executable, a non-zero exit or unparseable
        // output, is reported as CudaDriverMissing with the collected reason.
        if (!nvidiaAvailable)
        {
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.CudaDriverMissing,
                null, null, null,
                $"NVIDIA ドライバが検出できませんでした。nvidia-smi を実行できません ({smiErr})。");
        }

        bool cudaProbeOk;
        try
        {
            // A missing provider counts as CUDA unavailable rather than as an error, which leads
            // to GpuNotSupported below.
            cudaProbeOk = _deviceInfoProvider?.IsCudaAvailable() ?? false;
        }
        catch (Exception ex)
        {
            // An exception from the probe is logged and turned into ComputeFailed, so diagnostics
            // return a result instead of throwing, and the nvidia-smi details are still included.
            Serilog.Log.Warning(ex, "[GpuDiagnostics] IsCudaAvailable 呼び出しで例外");
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.ComputeFailed,
                gpuName,
                vramMb,
                driverVer,
                $"libtorch ロード時にエラーが発生しました: {ex.Message}");
        }

        if (!cudaProbeOk)
        {
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.GpuNotSupported,
                gpuName,
                vramMb,
                driverVer,
                "torch.cuda.is_available() = false。学習ランタイムの配置後はアプリの再起動が必要です。");
        }

        // All stages passed; the nvidia-smi values describe the first GPU listed.
        return new GpuDiagnosticsResult(
            GpuDiagnosticsStatus.Ok,
            gpuName,
            vramMb,
            driverVer,
            null);
    }

    /// <summary>
    /// The `is false` pattern matches only an explicit false, so true and null both return null and
    /// let diagnostics continue; false yields LibtorchRuntimeRestartRequired, which tells the user
    /// the runtime is installed but not yet active.
    /// </summary>
    private GpuDiagnosticsResult? RestartRequiredIfNeeded(RuntimeKind runtime, string name)
    {
        // snapshot null は保守的に利用可とみなす (false の場合のみ再起動を要求する)。
        return _processRuntimeSnapshotProvider(runtime) is false
            ? new GpuDiagnosticsResult(GpuDiagnosticsStatus.LibtorchRuntimeRestartRequired, null, null, null,
                $"学習ランタイム ({name}) の配置は完了しています。アプリを再起動すると有効になります。")
            : null;
    }

    /// <summary>
    /// CUDA ドライバ能力の確認。runtime 要件の CUDA バージョンを満たさなければ NG を返す。
    /// CPU 版経路では呼ばない (NVIDIA GPU 不在の PC で CPU 版を使う正規経路)。
    /// </summary>
    private GpuDiagnosticsResult? CheckCudaDriver()
    {
        // With no probe the driver stage is skipped, and the nvidia-smi query becomes the only
        // driver check.
        if (_driverProbe is null)
        {
            return null;
        }

        // A null version is read as no NVIDIA driver present, and the message points the user to
        // the CPU runtime instead.
        var driverCudaVersion = _driverProbe.TryGetDriverCudaVersion();
        if (driverCudaVersion is null)
        {
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.CudaDriverMissing,
                null, null, null,
                "NVIDIA ドライバが見つかりません。GPU 加速には NVIDIA GPU とそのドライバが必要です。NVIDIA GPU を搭載していない PC では「CPU 版」をご利用ください。");
        }

        if (!CudaDriverRequirement.IsSatisfied(driverCudaVersion, _minimumDriverCudaVersion))
        {
            // Both the requirement and the driver's supported version go through
            // CudaDriverRequirement.Format, so the message shows them in the same notation.
            var required = CudaDriverRequirement.Format(_minimumDriverCudaVersion);
            var driverLimit = CudaDriverRequirement.Format(driverCudaVersion.Value);
            return new GpuDiagnosticsResult(
                GpuDiagnosticsStatus.CudaDriverTooOld,
                null, null, null,
                $"NVIDIA ドライバが CUDA {required} に対応していません " +
                $"(このドライバの対応は CUDA {driverLimit} まで)。" +
                "NVIDIA ドライバを最新版に更新してください。");
        }

        // Null means the driver stage passed or was skipped, and the caller continues to the next
        // stage.
        return null;
    }

    /// <summary>
    /// nvidia-smi を直接呼んで GPU 情報を取得する。
    /// 出力は <c>ProcessStartInfo.RedirectStandardOutput</c> (専用パイプ) で受け取る。
    /// </summary>
    private static async Task<(bool available, string? gpuName, long? vramMb, string? driverVer, string? error)>
        TryQueryNvidiaSmiAsync(CancellationToken ct)
    {
        try
        {
            // Asks for name, total memory and driver version as one comma-separated line per GPU,
            // without header or units, so memory.total arrives as a bare MiB number.
            var psi = new System.Diagnostics.ProcessStartInfo(
                "nvidia-smi",
                "--query-gpu=name,memory.total,driver_version --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start can return null, and that case is reported as a failed query rather
            // than thrown.
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null)
            {
                return (false, null, null, null, "Process.Start returned null");
            }

            // pipe デッドロック回避: stdout/stderr を非同期に ReadToEnd してから WaitForExit する
            // (出力バッファの取りこぼしで子プロセスが終了しない事態を防ぐ作法)。
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            // Both pipe reads are already running before the wait; stderr is awaited only to drain
            // it, and its text is discarded.
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            await stderrTask.ConfigureAwait(false);

            if (proc.ExitCode != 0)
            {
                return (false, null, null, null, $"exit code {proc.ExitCode}");
            }

            // Only the first line is parsed, so on a machine with several GPUs the first one
            // listed is reported.
            var firstLine = stdout.Split('\n')[0].Trim();
            var parts = firstLine.Split(',');
            // Fewer than three fields means the output is not in the requested format.
            if (parts.Length < 3)
            {
                return (false, null, null, null, "nvidia-smi 出力解析失敗");
            }

            var name = parts[0].Trim();
            // A non-numeric memory field leaves VRAM null while the query still counts as
            // available.
            var vram = long.TryParse(parts[1].Trim(), out var v) ? v : (long?)null;
            var driver = parts[2].Trim();
            return (true, name, vram, driver, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled diagnosis is not reported as a missing
            // driver.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as the executable not being found, becomes the reason text
            // in the CudaDriverMissing message.
            return (false, null, null, null, ex.Message);
        }
    }
}
