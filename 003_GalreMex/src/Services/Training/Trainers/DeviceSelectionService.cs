/*
 * Chooses the compute device for a training run from the configured device mode and a CUDA
 * availability probe. The result pairs the device with a reason, a proceed flag and the requested
 * mode, plus guidance text when a forced-GPU request fails. Resolve sends non-TorchSharp trainers
 * straight to CPU; otherwise it dispatches to the CPU-forced, GPU-forced or automatic branch. The
 * two CUDA status delegates are consulted only when GPU is forced and CUDA is unavailable. Each
 * call reads settings anew and keeps no state between calls.
 */
using GalreMex.Infrastructure.GpuPlugin;

namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// <see cref="IDeviceSelectionService"/> の標準実装
/// </summary>
public sealed class DeviceSelectionService : IDeviceSelectionService
{
    /// <summary>
    /// A null settings object makes Resolve treat the mode as Auto.
    /// </summary>
    private readonly AppSettings? _appSettings;
    private readonly IDeviceInfoProvider _deviceInfo;
    /// <summary>
    /// Both status checks default to the static LibtorchRuntimeInventory methods, and either can be
    /// replaced through the constructor.
    /// </summary>
    private readonly Func<bool> _isCudaAwaitingRestart;
    private readonly Func<bool> _isCudaVersionMismatch;

    public DeviceSelectionService(
        IDeviceInfoProvider deviceInfo,
        AppSettings? appSettings = null,
        Func<bool>? isCudaAwaitingRestart = null,
        Func<bool>? isCudaVersionMismatch = null)
    {
        // deviceInfo is the only required dependency, so a null is rejected at construction rather
        // than at the first Resolve.
        _deviceInfo = deviceInfo ?? throw new ArgumentNullException(nameof(deviceInfo));
        _appSettings = appSettings;
        _isCudaAwaitingRestart = isCudaAwaitingRestart ?? LibtorchRuntimeInventory.IsCudaAwaitingRestart;
        _isCudaVersionMismatch = isCudaVersionMismatch ?? LibtorchRuntimeInventory.IsCudaVersionMismatch;
    }

    /// <summary>
    /// isTorchSharpTrainer defaults to true, so callers that omit it take the CUDA-aware path.
    /// </summary>
    public DeviceSelectionResult Resolve(bool isTorchSharpTrainer = true)
    {
        var mode = _appSettings?.Device.Mode ?? DeviceMode.Auto;

        // Non-TorchSharp trainers always get CPU with CanProceed true, even when the mode is Gpu,
        // and the CUDA probe is skipped.
        if (!isTorchSharpTrainer)
        {
            return new DeviceSelectionResult
            {
                Device = ResolvedDevice.Cpu,
                Reason = "ML.NET 系トレーナーは CPU で実行されます",
                CanProceed = true,
                RequestedMode = mode,
            };
        }

        // The probe runs once per call before the mode switch, so it also runs in Cpu mode even
        // though that branch ignores the result.
        var isCudaAvailable = _deviceInfo.IsCudaAvailable();

        // Any mode other than Cpu or Gpu, including Auto, falls through to ResolveAuto.
        return mode switch
        {
            DeviceMode.Cpu => new DeviceSelectionResult
            {
                Device = ResolvedDevice.Cpu,
                Reason = "ユーザー設定で CPU 強制",
                CanProceed = true,
                RequestedMode = mode,
            },
            DeviceMode.Gpu => ResolveGpuForced(isCudaAvailable, mode, _isCudaAwaitingRestart, _isCudaVersionMismatch),
            _ => ResolveAuto(isCudaAvailable, mode),
        };
    }

    /// <summary>
    /// A forced GPU request that CUDA cannot serve returns Device Cpu with CanProceed false, so
    /// callers must stop rather than quietly train on CPU.
    /// </summary>
    private static DeviceSelectionResult ResolveGpuForced(
        bool isCudaAvailable,
        DeviceMode mode,
        Func<bool> isCudaAwaitingRestart,
        Func<bool> isCudaVersionMismatch)
    {
        if (!isCudaAvailable)
        {
            // The restart-pending check runs before the version-mismatch check, so if both hold
            // only the restart guidance is returned.
            if (isCudaAwaitingRestart())
            {
                return new DeviceSelectionResult
                {
                    Device = ResolvedDevice.Cpu,
                    Reason = "GPU 強制が選択されていますが、CUDA 版の学習ランタイムがまだ読み込まれていません。",
                    CanProceed = false,
                    RequestedMode = mode,
                    Guidance = "配置は完了しています。アプリを再起動すると読み込まれます。",
                };
            }

            if (isCudaVersionMismatch())
            {
                return new DeviceSelectionResult
                {
                    Device = ResolvedDevice.Cpu,
                    Reason = "GPU 強制が選択されていますが、配置済みの CUDA 版の学習ランタイムがこのバージョンのアプリに対応していません。",
                    CanProceed = false,
                    RequestedMode = mode,
                    Guidance = "設定の「GPU / 実行デバイス」タブで「CUDA 版」を選び、「ダウンロード / 更新」を実行して更新し、アプリを再起動してください。",
                };
            }

            // This is the generic outcome when neither runtime condition explains why CUDA is
            // missing.
            return new DeviceSelectionResult
            {
                Device = ResolvedDevice.Cpu,
                Reason = "GPU 強制が選択されていますが、CUDA が利用できません (NVIDIA GPU + ドライバが必要)。",
                CanProceed = false,
                RequestedMode = mode,
                Guidance = "設定の「GPU / 実行デバイス」タブで「自動 (Auto)」または「CPU 強制」に切り替えてください。",
            };
        }

        return new DeviceSelectionResult
        {
            Device = ResolvedDevice.Gpu,
            Reason = "ユーザー設定で GPU 強制 + CUDA 利用可能",
            CanProceed = true,
            RequestedMode = mode,
        };
    }

    /// <summary>
    /// Auto always allows training to proceed and only changes the device: with CUDA unavailable it
    /// yields Cpu with CanProceed true, unlike the forced branch.
    /// </summary>
    private static DeviceSelectionResult ResolveAuto(bool isCudaAvailable, DeviceMode mode)
    {
        if (isCudaAvailable)
        {
            return new DeviceSelectionResult
            {
                Device = ResolvedDevice.Gpu,
                Reason = "Auto: CUDA 利用可能 → GPU 加速",
                CanProceed = true,
                RequestedMode = mode,
            };
        }

        return new DeviceSelectionResult
        {
            Device = ResolvedDevice.Cpu,
            Reason = "Auto: CUDA が利用できないため CPU で実行 (NVIDIA GPU + ドライバが必要)",
            CanProceed = true,
            RequestedMode = mode,
        };
    }
}
