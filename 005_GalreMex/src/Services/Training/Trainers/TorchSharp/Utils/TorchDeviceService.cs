/*
 * Chooses the TorchSharp device (CUDA or CPU) and decides whether the libtorch runtime may be
 * touched at all, and logs runtime diagnostics. The constructor decides once whether the runtime
 * is unusable. GetAvailableDevice then probes CUDA under a lock the first time it succeeds and
 * caches the device for later calls. GetSelectedDevice, the mixed-precision methods and
 * GetRecommendedParallelism combine that result with the UI flags UseGpuSelected and
 * UseMixedPrecisionSelected. IsCudaAvailable and GetDeviceDisplayName catch detection failures and
 * fall back to CPU answers, while GetAvailableDevice and GetSelectedDevice let them propagate.
 */
using System.Diagnostics;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Training.Models;
using Serilog;
using TorchSharp;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// TorchSharp のデバイス（GPU/CPU）と BFloat16 サポート状況を判定し、
/// ユーザーの GPU 選択に応じて適切なデバイスを返すユーティリティサービス。
/// </summary>
public sealed class TorchDeviceService : ITorchDeviceProvider, IDeviceInfoProvider
{
    private readonly string _cpuRuntimeDirectory;
    private readonly string _cudaRuntimeDirectory;
    /// <summary>
    /// The CUDA probe is injected so the internal constructor can supply its own check. The public
    /// constructor passes torch.cuda.is_available.
    /// </summary>
    private readonly Func<bool> _cudaIsAvailable;

    /// <summary>
    /// 学習ランタイムがこのプロセスで利用できない（= CPU Plugin も CUDA Plugin も存在しない等）かどうか。
    /// ランタイム未導入状態で TorchSharp の extern を呼び出すと <see cref="DllNotFoundException"/> で
    /// ネイティブプロセスが終了するため、参照する前に必ずこのフラグを確認する。
    /// </summary>
    private readonly bool _runtimeUnavailable;

    /// <summary>
    /// The cached device and _initialized are read and written only under _initLock; the device is
    /// only meaningful once _initialized is true.
    /// </summary>
    private global::TorchSharp.torch.Device? _cachedDevice;
    private bool _initialized;

    public TorchDeviceService()
        : this(
            GpuPluginPaths.GetInstallDir(RuntimeKind.Cpu),
            GpuPluginPaths.GetInstallDir(RuntimeKind.Cuda),
            () => torch.cuda.is_available(),
            LibtorchRuntimeInventory.ProcessCanUseAtStartup(RuntimeKind.Cpu))
    { }

    /// <summary>
    /// processCanUseRuntimeAtStartup is nullable, and its three values are handled differently when
    /// computing _runtimeUnavailable.
    /// </summary>
    internal TorchDeviceService(
        string cpuRuntimeDirectory,
        string cudaRuntimeDirectory,
        Func<bool> cudaIsAvailable,
        bool? processCanUseRuntimeAtStartup = true)
    {
        _cpuRuntimeDirectory = cpuRuntimeDirectory;
        _cudaRuntimeDirectory = cudaRuntimeDirectory;
        _cudaIsAvailable = cudaIsAvailable;
        // false always marks the runtime unavailable. true marks it unavailable only when both the
        // CPU and CUDA directories are missing. null marks it available without checking either
        // directory.
        _runtimeUnavailable = processCanUseRuntimeAtStartup == false
            || (processCanUseRuntimeAtStartup == true
                && !Directory.Exists(cpuRuntimeDirectory)
                && !Directory.Exists(cudaRuntimeDirectory));
    }
    /// <summary>
    /// Set once, under _initLock, so diagnostics are logged at most once per instance.
    /// </summary>
    private bool _diagnosticsLogged;
    /// <summary>
    /// A single lock guards both the diagnostics flag and device initialisation.
    /// </summary>
    private readonly object _initLock = new();

    /// <summary>
    /// UI で GPU 利用が選択されているかどうか
    /// MainWindow の起動時に Settings から設定される
    /// </summary>
    public bool UseGpuSelected { get; set; }

    /// <summary>
    /// UI で学習時の mixed precision（BFloat16）が選択されているかどうか
    /// MainWindow の起動時に Settings から設定される
    /// </summary>
    public bool UseMixedPrecisionSelected { get; set; }

    /// <summary>
    /// 診断情報をログに記録（アプリケーション起動時に1回だけ実行することを推奨）
    /// </summary>
    public void LogDiagnostics()
    {
        lock (_initLock)
        {
            if (_diagnosticsLogged)
            {
                return;
            }
            // The flag is set before any logging and outside any try, so a failed diagnostic run
            // is not retried, and concurrent callers skip it.
            _diagnosticsLogged = true;
        }

        // This check comes before any torch.cuda call, which the _runtimeUnavailable comment says
        // could end the process when the runtime is missing.
        if (_runtimeUnavailable)
        {
            Log.Information("[TorchDevice] 学習ランタイムが未導入、または導入後の再起動前のため診断を省略します");
            return;
        }

        try
        {
            Log.Information("[TorchDevice] ===== TorchSharp診断情報 =====");

            // TorchSharpバージョン
            var torchSharpAssembly = typeof(torch).Assembly;
            Log.Information("[TorchDevice] TorchSharpバージョン: {Version}", torchSharpAssembly.GetName().Version);

            // 実行ディレクトリ
            var exeDir = System.AppContext.BaseDirectory;
            Log.Information("[TorchDevice] 実行ディレクトリ: {ExeDir}", exeDir);

            // Plugins/Runtimes/{cpu,cuda}/ のファイル確認
            var cpuPluginDir = _cpuRuntimeDirectory;
            var cudaPluginDir = _cudaRuntimeDirectory;

            Log.Information("[TorchDevice] Plugins CPU ディレクトリ: {Dir}", cpuPluginDir);
            Log.Information("[TorchDevice] Plugins CUDA ディレクトリ: {Dir}", cudaPluginDir);

            // 各ランタイムの導入済みバージョン
            foreach (var (kind, dir) in new[] { ("cpu", cpuPluginDir), ("cuda", cudaPluginDir) })
            {
                var versionFilePath = Path.Combine(dir, "VERSION.txt");
                // A missing file, including one in a missing directory, is reported as not
                // installed rather than throwing.
                var installed = File.Exists(versionFilePath) ? File.ReadAllText(versionFilePath).Trim() : "(未配置)";
                Log.Information("[TorchDevice] 配置済み {Kind} ランタイム: {Version}", kind, installed);
            }

            // ルートディレクトリの torch*.dll
            var rootTorchDlls = Directory.GetFiles(exeDir, "torch*.dll", SearchOption.TopDirectoryOnly);
            Log.Information("[TorchDevice] torch*.dll ファイル数（ルート）: {Count}", rootTorchDlls.Length);

            // Plugins/Runtimes/cpu の torch*.dll
            if (Directory.Exists(cpuPluginDir))
            {
                var pluginTorchDlls = Directory.GetFiles(cpuPluginDir, "torch*.dll", SearchOption.TopDirectoryOnly);
                Log.Information("[TorchDevice] torch*.dll ファイル数（Plugins/cpu）: {Count}", pluginTorchDlls.Length);
            }
            else
            {
                Log.Warning("[TorchDevice] Plugins/Runtimes/cpu/ フォルダが存在しません");
            }

            // Plugins/Runtimes/cuda に CUDA ネイティブライブラリが入っているか
            if (Directory.Exists(cudaPluginDir))
            {
                // Nothing is logged when the CUDA directory is missing, unlike the CPU directory,
                // which logs a warning.
                var cudaNativeDlls = Directory.GetFiles(cudaPluginDir, "*cuda*.dll", SearchOption.TopDirectoryOnly);
                Log.Information("[TorchDevice] *cuda*.dll ファイル数（Plugins/cuda）: {Count}", cudaNativeDlls.Length);
            }

            foreach (var dll in rootTorchDlls)
            {
                Log.Debug("[TorchDevice]   - {DllName}", Path.GetFileName(dll));
            }

            // runtimes/win-x64/native フォルダ（ネイティブ DLL）
            var nativeDir = Path.Combine(exeDir, "runtimes", "win-x64", "native");
            if (Directory.Exists(nativeDir))
            {
                Log.Information("[TorchDevice] runtimes/win-x64/native/ フォルダが存在します");

                var nativeCudaDlls = Directory.GetFiles(nativeDir, "*cuda*.dll", SearchOption.TopDirectoryOnly);
                Log.Information("[TorchDevice] *cuda*.dll ファイル数（runtimes）: {Count}", nativeCudaDlls.Length);

                var nativeCudnnDlls = Directory.GetFiles(nativeDir, "*cudnn*.dll", SearchOption.TopDirectoryOnly);
                Log.Information("[TorchDevice] *cudnn*.dll ファイル数（runtimes）: {Count}", nativeCudnnDlls.Length);

                var nativeTorchDlls = Directory.GetFiles(nativeDir, "torch*.dll", SearchOption.TopDirectoryOnly);
                Log.Information("[TorchDevice] torch*.dll ファイル数（runtimes）: {Count}", nativeTorchDlls.Length);
            }
            else
            {
                Log.Warning("[TorchDevice] runtimes/win-x64/native/ フォルダが存在しません");
            }

            // 実行ディレクトリの CUDA DLL
            var cudaDlls = Directory.GetFiles(exeDir, "*cuda*.dll", SearchOption.TopDirectoryOnly);
            Log.Information("[TorchDevice] *cuda*.dll ファイル数（ルート）: {Count}", cudaDlls.Length);

            foreach (var dll in cudaDlls)
            {
                Log.Debug("[TorchDevice]   - {DllName}", Path.GetFileName(dll));
            }

            // 実行ディレクトリの cuDNN DLL
            var cudnnDlls = Directory.GetFiles(exeDir, "*cudnn*.dll", SearchOption.TopDirectoryOnly);
            Log.Information("[TorchDevice] *cudnn*.dll ファイル数（ルート）: {Count}", cudnnDlls.Length);

            // torch.cuda.is_available() の実行結果
            try
            {
                // The CUDA probe has its own try so that a failure still lets the closing banner
                // log, while the outer catch keeps any other failure from leaving this method.
                var isCudaAvailable = _cudaIsAvailable();
                Log.Information("[TorchDevice] torch.cuda.is_available(): {Available}", isCudaAvailable);

                if (isCudaAvailable)
                {
                    // device_count is queried only after the probe reports CUDA, so a CPU-only
                    // runtime is not asked for GPU details.
                    var cudaDeviceCount = torch.cuda.device_count();
                    Log.Information("[TorchDevice] torch.cuda.device_count(): {Count}", cudaDeviceCount);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TorchDevice] CUDA利用可能チェック中にエラー発生");
            }

            Log.Information("[TorchDevice] ===== 診断情報終了 =====");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[TorchDevice] 診断情報取得中にエラー発生");
        }
    }

    /// <summary>
    /// CUDA デバイスが利用可能かどうかを判定し、
    /// 利用可能な場合は CUDA デバイス、不可能な場合は CPU デバイスを返す
    /// </summary>
    /// <returns>利用可能なデバイス</returns>
    public global::TorchSharp.torch.Device GetAvailableDevice()
    {
        // 初回実行時に診断情報をログに記録
        LogDiagnostics();

        lock (_initLock)
        {
            if (_initialized)
            {
                // Once initialised, the cached device is returned without probing CUDA again, so
                // later driver or setting changes are not picked up until a new instance.
                return _cachedDevice!;
            }

            if (_runtimeUnavailable)
            {
                // ネイティブ DLL が無い状態で torch.CPU/CUDA に触れるとネイティブプロセスが
                // 終了するため、managed な例外としてここで失敗させる。
                Log.Warning("[TorchDevice] 学習ランタイムがこのプロセスではまだ利用できません");
                // This throws on every call while the runtime is unavailable. Nothing is cached,
                // and _initialized stays false.
                throw new InvalidOperationException(
                    "学習ランタイム (CPU/CUDA) がまだ利用できません。設定画面で導入状態を確認し、アプリを再起動してください。");
            }

            // ネイティブ DLL (preload 済み) の初期化で失敗した場合に備え、
            // managed な例外として拾えるように囲っておく
            try
            {
                // GPU の利用可能性は初回呼び出し時に 1 回判定して固定する。
                if (_cudaIsAvailable())
                {
                    // The shared torch.CUDA device is cached, with no explicit index, and the
                    // device count is only logged.
                    _cachedDevice = torch.CUDA;
                    var deviceCount = torch.cuda.device_count();
                    Log.Information("[TorchDevice] CUDA利用可能: デバイス数={DeviceCount}", deviceCount);
                }
                else
                {
                    _cachedDevice = torch.CPU;
                    Log.Information("[TorchDevice] CUDA利用不可、CPUを使用");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TorchDevice] デバイス検出に失敗 (libtorch ランタイムの初期化障害)");
                // _initialized は false のままのため、次回呼び出し時に再判定される
                throw new InvalidOperationException(
                    "libtorch ランタイムが初期化できません。設定画面から学習ランタイム (CPU/CUDA) をダウンロードし、アプリを再起動してください。",
                    ex);
            }

            // _initialized is set only after a device was chosen without error, so any failure
            // above leads to a new probe on the next call.
            _initialized = true;
            return _cachedDevice;
        }
    }

    /// <summary>
    /// デバイスの名称を表示用に取得
    /// </summary>
    /// <returns>"CUDA:0" または "CPU"</returns>
    public string GetDeviceDisplayName()
    {
        try
        {
            var device = GetAvailableDevice();
            // Only the device type is checked, so any CUDA device is shown as "CUDA:0".
            return device.type == DeviceType.CUDA ? "CUDA:0" : "CPU";
        }
        catch (Exception ex)
        {
            // libtorch 未配置のエンドユーザー環境などでは初期化に失敗するため、例外を外に投げず CPU 表記にして採用モデル表示を生かす
            Log.Warning(ex, "[TorchDevice] デバイス表示名の取得に失敗 (libtorch 未配置の可能性)、CPU 表記");
            // Returning "CPU" on failure means the display name never throws, even when device
            // detection does.
            return "CPU";
        }
    }

    /// <summary>
    /// CUDA デバイスが利用可能かどうかを判定
    /// </summary>
    /// <returns>CUDA 利用可能なら true、不可なら false</returns>
    public bool IsCudaAvailable()
    {
        try
        {
            var device = GetAvailableDevice();
            // A failed detection is reported as false, so callers that branch on CUDA fall back to
            // CPU instead of seeing an exception.
            return device.type == DeviceType.CUDA;
        }
        catch (Exception ex)
        {
            // libtorch 未配置の環境では初期化に失敗するため、例外を記録したうえで CPU 扱いにフォールバックする
            Log.Warning(ex, "[TorchDevice] CUDA 可用性チェック不可 (libtorch 未配置の可能性)、CPU 扱い");
            return false;
        }
    }

    /// <summary>
    /// BFloat16 がサポートされているかを判定
    /// </summary>
    /// <returns>BFloat16 サポート状態</returns>
    public bool IsBFloat16Supported()
    {
        return MixedPrecisionConfig.IsBFloat16Supported();
    }

    /// <summary>
    /// 推奨する mixed precision 学習モードを取得する。
    /// GPU 選択状態に応じて MixedPrecisionConfig から取得する。
    /// </summary>
    public MixedPrecisionMode GetRecommendedMixedPrecisionMode()
    {
        return MixedPrecisionConfig.GetRecommendedMode(UseGpuSelected);
    }

    /// <summary>
    /// ユーザーの mixed precision 選択を反映した実行モードを取得する。
    /// mixed precision が選択され、GPU 選択かつ CUDA 利用可能な場合だけ推奨モードを返し、それ以外は Disabled を返す。
    /// </summary>
    public MixedPrecisionMode GetSelectedMixedPrecisionMode()
    {
        // The mixed-precision flag is checked first, so CUDA detection is not triggered when mixed
        // precision is off.
        if (!UseMixedPrecisionSelected)
        {
            return MixedPrecisionMode.Disabled;
        }

        // Short-circuit evaluation skips IsCudaAvailable when the GPU is not selected; any
        // detection failure inside it also ends in Disabled.
        if (!UseGpuSelected || !IsCudaAvailable())
        {
            return MixedPrecisionMode.Disabled;
        }

        // This returns whatever MixedPrecisionConfig recommends for the GPU case, which may itself
        // be Disabled.
        return GetRecommendedMixedPrecisionMode();
    }

    /// <summary>
    /// ユーザーの GPU/CPU 選択に応じたデバイスを返す。
    /// UseGpuSelected が true かつ CUDA が利用可能なら CUDA、
    /// それ以外は CPU を返す。
    /// </summary>
    public global::TorchSharp.torch.Device GetSelectedDevice()
    {
        // Unlike the helpers above, a detection failure here is not caught and reaches the caller.
        var availableDevice = GetAvailableDevice();

        // CUDA requires both the user's choice and detected CUDA; choosing GPU on a machine
        // without CUDA quietly gives CPU.
        if (UseGpuSelected && availableDevice.type == DeviceType.CUDA)
        {
            Log.Debug("[TorchDevice] ユーザー選択: GPU (CUDA)");
            return torch.CUDA;
        }

        Log.Debug("[TorchDevice] ユーザー選択: CPU");
        return torch.CPU;
    }
    /// <summary>
    /// 推奨される非学習処理の並列実行数を返す。
    /// GPU が選択され CUDA が利用可能なら 1、
    /// それ以外は Environment.ProcessorCount - 1（最低 1）を返す。
    /// </summary>
    public int GetRecommendedParallelism()
    {
        // Parallelism is 1 on the GPU path. IsCudaAvailable runs only when the GPU is selected.
        if (UseGpuSelected && IsCudaAvailable())
        {
            return 1;
        }

        // One core is left free, with a floor of 1: 8 processors give 7, and 1 processor gives 1,
        // not 0.
        return Math.Max(1, Environment.ProcessorCount - 1);
    }
}
