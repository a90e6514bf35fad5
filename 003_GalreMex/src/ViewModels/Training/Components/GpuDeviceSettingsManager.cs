/*
 * Tracks the GPU, mixed-precision and parallelism choices for the training screen, seeds them from
 * AppSettings, and pushes device selections into the injected IDeviceInfoProvider. Selecting a
 * trainer through UpdateForTrainer, or changing UseGpu or UseTrainerThreadLimit, can force
 * Parallelism to 1 via SetParallelismProgrammatically. That helper brackets the write with a flag
 * so OnParallelismChanged does not count it as a manual edit. Every derived display property is
 * recomputed on each read, so each change handler raises PropertyChanged for the derived names
 * that depend on it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.GpuPlugin;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.ViewModels.Training.Components.Interfaces;
using GalreMex.Infrastructure.GpuPlugin;
using Serilog;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// GPU/Mixed Precision/Parallelism設定を管理するクラス
/// </summary>
/// <remarks>
/// <para>CUDAやMixed PrecisionのON/OFFをTorchSharpの学習デバイス（cuda:0/cpu）に反映する。</para>
/// </remarks>
public partial class GpuDeviceSettingsManager : ObservableObject, IGpuDeviceSettingsManager
{
    private readonly IDeviceInfoProvider _provider;
    private readonly ICudaDriverProbe? _driverProbe;
    private readonly Func<bool> _isCudaVersionMismatch;
    private readonly int _minimumDriverCudaVersion;
    /// <summary>
    /// Set only when Parallelism changes outside SetParallelismProgrammatically; it stays set until
    /// ResetManualParallelismFlag clears it.
    /// </summary>
    private bool _isParallelismManuallySet = false;
    /// <summary>
    /// True only while SetParallelismProgrammatically is assigning Parallelism, so
    /// OnParallelismChanged can tell its writes apart from user edits.
    /// </summary>
    private bool _isSettingParallelismProgrammatically = false;
    /// <summary>
    /// Null until UpdateForTrainer runs, so every TorchSharp-dependent property reads as false or
    /// shows the "select a trainer" text.
    /// </summary>
    private ITrainerDefinition? _currentTrainerDefinition;
    private readonly DeviceMode _appliedDeviceMode;

    /// <summary>
    /// GpuDeviceSettingsManagerのコンストラクタ
    /// </summary>
    /// <param name="provider">デバイス情報プロバイダー</param>
    public GpuDeviceSettingsManager(IDeviceInfoProvider provider, AppSettings? appSettings = null, ICudaDriverProbe? driverProbe = null, Func<bool>? isCudaVersionMismatch = null)
    {
        // The provider is the only mandatory dependency; the probe, mismatch check and settings
        // all have fallbacks.
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _driverProbe = driverProbe;
        _isCudaVersionMismatch = isCudaVersionMismatch ?? LibtorchRuntimeInventory.IsCudaVersionMismatch;
        // Falls back to 12000 when no settings are given; DescribeCudaUnavailable compares this
        // against the probed driver value.
        _minimumDriverCudaVersion = appSettings?.GpuPlugin.MinimumDriverCudaVersion ?? 12000;

        // 適用済みの実行デバイス設定（AppSettings.Device）を初期値に反映する
        _appliedDeviceMode = appSettings?.Device.Mode ?? DeviceMode.Cpu;
        // Both backing fields are assigned directly, so OnUseGpuChanged and
        // OnUseMixedPrecisionChanged do not run here and the provider's selections are not touched
        // until a property setter or SyncTorchDeviceSettings runs.
        _useMixedPrecision = appSettings?.Device.UseMixedPrecision ?? true;
        _useGpu = ResolveInitialUseGpu(_appliedDeviceMode);
    }

    /// <summary>
    /// モードから初期UseGpu値を解決する
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>Cpu: 常にfalse（CPU / TorchSharp（CPU））</item>
    /// <item>Gpu: 常にtrue（GPU / TorchSharp CUDA）</item>
    /// <item>Auto: CUDA可否に従う</item>
    /// </list>
    /// </remarks>
    private bool ResolveInitialUseGpu(DeviceMode mode)
    {
        // Any mode other than Cpu or Gpu, including Auto, asks the provider for CUDA availability
        // once at construction.
        return mode switch
        {
            DeviceMode.Cpu => false,
            DeviceMode.Gpu => true,
            _ => _provider.IsCudaAvailable()
        };
    }

    /// <summary>
    /// CUDAが利用可能かどうか
    /// </summary>
    public bool IsCudaAvailable => _provider.IsCudaAvailable();

    /// <summary>
    /// Mixed Precision使用可能かどうか
    /// </summary>
    /// <remarks>
    /// GPU有効時かつCUDA利用可能時のみ使用可能
    /// </remarks>
    public bool IsMixedPrecisionAvailable => UseGpu && IsCudaAvailable && IsTorchSharpTrainerSelected;

    /// <summary>
    /// 選択中のトレーナーがTorchSharpベースかどうか
    /// </summary>
    public bool IsTorchSharpTrainerSelected => _currentTrainerDefinition?.IsTorchSharpBased ?? false;

    /// <summary>
    /// TorchSharp設定（GPU/Mixed Precision/Parallelism）が有効かどうか
    /// </summary>
    /// <remarks>
    /// 選択中のトレーナーがTorchSharpベースかつCUDAが利用可能な場合のみ有効
    /// </remarks>
    public bool IsTorchSharpSettingsEnabled => IsTorchSharpTrainerSelected && IsCudaAvailable;

    /// <summary>
    /// Parallelism設定が有効かどうか
    /// </summary>
    public bool IsParallelismEnabled =>
        !IsTorchSharpTrainerSelected
        || (!UseGpu && !UseTrainerThreadLimit);

    /// <summary>
    /// GPU (CUDA) の利用可否メッセージ
    /// </summary>
    /// <remarks>
    /// CUDA未導入時は「CUDA版の導入」へ導く説明文を返す。
    /// </remarks>
    public string GpuAvailabilityMessage
    {
        get
        {
            if (!IsTorchSharpTrainerSelected)
            {
                return "選択中のトレーナーは CPU で実行されます (デバイス選択は MLP 系トレーナーでのみ有効)。";
            }

            // The checks run in order, so a non-TorchSharp trainer always gets the CPU notice even
            // when CUDA is missing.
            if (!IsCudaAvailable)
            {
                return DescribeCudaUnavailable();
            }

            return "GPU (CUDA) を利用できます。";
        }
    }

    private string DescribeCudaUnavailable()
    {
        // With no probe the driver cannot be inspected, so the message depends only on the runtime
        // version-mismatch check.
        if (_driverProbe is null)
        {
            // プローブ未注入の構築経路ではCUDA版の不一致の有無で案内を出し分ける
            return _isCudaVersionMismatch()
                ? "GPU (CUDA) を利用できません。配置済みの CUDA 版の学習ランタイムがこのバージョンのアプリに対応していません。設定の「GPU / 実行デバイス」タブで「CUDA 版」を選び、「ダウンロード / 更新」を実行して更新し、アプリを再起動してください。"
                : "GPU (CUDA) を利用できません。設定 > GPU / 実行デバイスで「CUDA 版」を導入してください (導入済みの場合はアプリの再起動で有効になります)。";
        }

        var driverCuda = _driverProbe.TryGetDriverCudaVersion();
        // A null version means the probe found no usable driver, so the runtime-install advice is
        // skipped entirely.
        if (driverCuda is null)
        {
            // ドライバ側が対応するCUDA版を検出できない=ドライバ未導入を含むハード要件の問題
            return "NVIDIA GPU / ドライバを検出できないため GPU (CUDA) は利用できません。CPU で学習できます。";
        }

        // CUDA版の不一致の有無に関係なくドライバ要件を先に出す
        if (!CudaDriverRequirement.IsSatisfied(driverCuda, _minimumDriverCudaVersion))
        {
            // The driver check comes before the mismatch check, so an outdated driver always
            // yields the update-driver text even if the runtime also mismatches.
            return "NVIDIA ドライバが CUDA " + CudaDriverRequirement.Format(_minimumDriverCudaVersion)
                + " に対応していないため GPU (CUDA) は利用できません (このドライバの対応は CUDA " + CudaDriverRequirement.Format(driverCuda.Value)
                + " まで)。NVIDIA ドライバを最新版に更新してください。";
        }

        // ドライバ要件を満たしているのにCUDA未導入=CUDA版の未導入/版不一致→CUDA版の導入・更新へ導く
        return _isCudaVersionMismatch()
            ? "GPU (CUDA) を利用できません。配置済みの CUDA 版の学習ランタイムがこのバージョンのアプリに対応していません。設定の「GPU / 実行デバイス」タブで「CUDA 版」を選び、「ダウンロード / 更新」を実行して更新し、アプリを再起動してください。"
            : "GPU (CUDA) を利用できません。設定 > GPU / 実行デバイスで「CUDA 版」を導入してください (導入済みの場合はアプリの再起動で有効になります)。";
    }

    /// <summary>
    /// Mixed Precision説明
    /// </summary>
    public string MixedPrecisionDescription
    {
        get
        {
            if (!IsMixedPrecisionAvailable)
            {
                return "GPU選択時のみ利用可能";
            }

            // Describes the provider's recommended mode rather than the mode currently selected;
            // any mode other than the two half-precision ones reads as disabled.
            var mode = _provider.GetRecommendedMixedPrecisionMode();
            return mode switch
            {
                MixedPrecisionMode.Float16 => "混合精度（Float16）を使用。速度2-3倍、VRAM約50%削減",
                MixedPrecisionMode.BFloat16 => "混合精度（BFloat16）を使用。速度2-3倍、VRAM約50%削減",
                _ => "無効"
            };
        }
    }

    /// <summary>
    /// 学習デバイス表示
    /// </summary>
    public string TrainingDeviceDisplay
    {
        get
        {
            // 選択中のトレーナーがTorchSharpベースでない場合はCPU学習
            if (_currentTrainerDefinition == null)
            {
                // A missing trainer is tested before IsTorchSharpTrainerSelected, which would
                // otherwise report it as a CPU trainer.
                return "学習デバイス: トレーナーを選択してください";
            }

            if (!IsTorchSharpTrainerSelected)
            {
                return "学習デバイス: CPU";
            }

            // TorchSharpベースのトレーナーで、GPU設定が無効の場合はCPU学習
            if (!UseGpu)
            {
                return "TorchSharp学習デバイス: CPU";
            }

            // TorchSharpベースのトレーナーで、GPU設定が有効の場合
            if (UseMixedPrecision)
            {
                // The shown precision comes from the recommended mode; CUDA availability is not
                // consulted in this getter, only UseGpu and UseMixedPrecision.
                var mode = _provider.GetRecommendedMixedPrecisionMode();
                var modeName = mode.GetDisplayName();
                return $"TorchSharp学習デバイス: CUDA:0 (GPU) + {modeName} (TensorCore)";
            }

            return "TorchSharp学習デバイス: CUDA:0 (GPU)";
        }
    }

    /// <summary>
    /// 推奨並列数
    /// </summary>
    public int RecommendedParallelism => UseGpu ? 1 : Math.Max(1, Environment.ProcessorCount - 1);

    /// <summary>
    /// CPUコア数（TorchSharp CPU学習の並列度に使用）
    /// </summary>
    public int CpuCoreCount { get; } = Environment.ProcessorCount;

    /// <summary>
    /// Raised from OnParallelismChanged only when the new value is kept, not when it is forced back
    /// to 1.
    /// </summary>
    public event EventHandler? ParallelismChanged;

    /// <inheritdoc />
    public void RefreshRuntimeAvailability()
    {
        // The message getter re-queries the provider and probe on each read, so this notification
        // is enough to refresh the text.
        OnPropertyChanged(nameof(GpuAvailabilityMessage));
    }

    /// <summary>
    /// トレーナー定義の選択変更時にデバイス設定を更新
    /// </summary>
    /// <param name="trainerDefinition">選択されたトレーナー定義</param>
    public void UpdateForTrainer(ITrainerDefinition? trainerDefinition)
    {
        // 選択中のトレーナーを保存（TorchSharpベースかどうかの判定に使用）
        _currentTrainerDefinition = trainerDefinition;

        // These notifications run before the parallelism adjustment below, so bindings see the new
        // trainer state first.
        OnPropertyChanged(nameof(IsTorchSharpTrainerSelected));

        // 算出プロパティの通知（依存元に通知しないとstaleになる）
        OnPropertyChanged(nameof(TrainingDeviceDisplay));
        OnPropertyChanged(nameof(IsTorchSharpSettingsEnabled));
        OnPropertyChanged(nameof(IsMixedPrecisionAvailable));
        OnPropertyChanged(nameof(IsParallelismEnabled));
        OnPropertyChanged(nameof(GpuAvailabilityMessage));

        // TorchSharpベースでGPU使用またはCPUスレッド制限時は並列度を1に設定
        if (trainerDefinition is { IsTorchSharpBased: true })
        {
            // Switching to a non-TorchSharp trainer does not restore an earlier parallelism value;
            // only the TorchSharp case is adjusted.
            if (UseGpu || UseTrainerThreadLimit)
            {
                // At this point IsParallelismEnabled is already false for this trainer, and 1 is
                // the only value OnParallelismChanged accepts without correction.
                SetParallelismProgrammatically(1);
                Log.Information("[GpuDeviceSettings] TorchSharpのデバイス・CPUスレッド設定により並列度を1に自動設定");
            }
        }
    }

    /// <summary>
    /// 並列度手動設定フラグをリセット
    /// </summary>
    public void ResetManualParallelismFlag()
    {
        _isParallelismManuallySet = false;
    }

    /// <summary>
    /// 並列度を内部からプログラムで設定（IsParallelismManuallySetフラグを立てない）
    /// </summary>
    /// <param name="value">設定する値</param>
    public void SetParallelismProgrammatically(int value)
    {
        // If the value equals the current Parallelism, the generated setter skips
        // OnParallelismChanged, so no ParallelismChanged event is raised.
        _isSettingParallelismProgrammatically = true;
        try
        {
            Parallelism = value;
        }
        finally
        {
            // Cleared in finally so a throwing handler cannot leave later user edits misread as
            // programmatic.
            _isSettingParallelismProgrammatically = false;
        }
    }

    /// <summary>
    /// TorchSharp CUDA設定をプロバイダーに反映（UseGpu / UseMixedPrecision）
    /// </summary>
    /// <param name="logContext">ログ出力時の追加コンテキスト</param>
    public void SyncTorchDeviceSettings(string logContext = "")
    {
        _provider.UseGpuSelected = UseGpu;
        // Mixed precision is only reported as selected when the GPU is also selected.
        // OnUseMixedPrecisionChanged passes the raw value instead, so calling this again
        // re-applies the combined rule.
        _provider.UseMixedPrecisionSelected = UseMixedPrecision && UseGpu;

        // Logs the provider's selected mode, which can differ from the recommended mode shown in
        // MixedPrecisionDescription.
        var mode = _provider.GetSelectedMixedPrecisionMode();
        Log.Information(
            "[GpuDeviceSettings] TorchSharpデバイス設定{Context}: UseGpu={UseGpu}, UseMixedPrecision={UseMixedPrecision}, MixedPrecisionMode={Mode}",
            logContext, UseGpu, UseMixedPrecision, mode);
    }

    /// <summary>
    /// 並列度が手動設定されているかどうか
    /// </summary>
    public bool IsParallelismManuallySet => _isParallelismManuallySet;

    /// <summary>
    /// The generated UseGpu setter stores the value before calling OnUseGpuChanged, so the handler
    /// already sees the new value through UseGpu and IsParallelismEnabled.
    /// </summary>
    [ObservableProperty]
    private bool _useGpu;

    [ObservableProperty]
    private bool _useMixedPrecision = true;

    /// <summary>
    /// The start value is the logical core count minus one, never below 1 (for example, 8 cores
    /// gives 7 and 1 core gives 1), matching RecommendedParallelism on CPU.
    /// </summary>
    [ObservableProperty]
    private int _parallelism = Math.Max(1, Environment.ProcessorCount - 1);

    [ObservableProperty]
    private bool _useTrainerThreadLimit;

    [ObservableProperty]
    private int _trainerThreadCount = 1;

    /// <summary>
    /// UseGpu変更時のコールバック
    /// </summary>
    partial void OnUseGpuChanged(bool value)
    {
        // TorchSharp CUDA設定をプロバイダーに即座に反映
        _provider.UseGpuSelected = value;

        // TorchSharpベースのトレーナーのみ並列度を自動設定
        if (IsTorchSharpTrainerSelected)
        {
            // TorchSharpのデバイスまたはCPUスレッドを制限する場合は並列度を1に固定
            if (value || UseTrainerThreadLimit)
            {
                // With UseGpu already true, IsParallelismEnabled is false, so 1 is accepted
                // unchanged by OnParallelismChanged.
                SetParallelismProgrammatically(1);
                Log.Information("[GpuDeviceSettings] TorchSharpのデバイス・CPUスレッド設定により並列度を1に設定");
            }
            else
            {
                // TorchSharp + CPU学習: 論理コア数に設定
                SetParallelismProgrammatically(CpuCoreCount);
                // Uses the full CpuCoreCount rather than RecommendedParallelism's count minus one;
                // IsParallelismEnabled is true here, so the value is kept.
                Log.Information("[GpuDeviceSettings] TorchSharp + CPU学習を選択 - 並列度を{Parallelism}に設定", Parallelism);
            }
        }

        // 算出プロパティの通知（依存元に通知しないとstaleになる）
        OnPropertyChanged(nameof(TrainingDeviceDisplay));
        // Recomputed values depend on UseGpu, so each one needs its own notification or bindings
        // keep showing the old result.
        OnPropertyChanged(nameof(RecommendedParallelism));
        OnPropertyChanged(nameof(IsMixedPrecisionAvailable));
        OnPropertyChanged(nameof(MixedPrecisionDescription));
        OnPropertyChanged(nameof(IsParallelismEnabled));
    }

    /// <summary>
    /// UseMixedPrecision変更時のコールバック
    /// </summary>
    partial void OnUseMixedPrecisionChanged(bool value)
    {
        // TorchSharp Mixed Precision設定をプロバイダーに即座に反映
        _provider.UseMixedPrecisionSelected = value;
        // Only the device label depends on this flag; IsMixedPrecisionAvailable does not, so it is
        // not re-notified.
        OnPropertyChanged(nameof(TrainingDeviceDisplay));

        Log.Information("[GpuDeviceSettings] Mixed Precision設定変更: {UseMixedPrecision}", value);
    }

    /// <summary>
    /// Parallelism変更時のコールバック
    /// </summary>
    partial void OnParallelismChanged(int value)
    {
        // 並列度が無効な状態で変更された場合は1に強制
        if (!IsParallelismEnabled && value != 1)
        {
            // The nested set re-enters this handler with 1, which passes the check and raises
            // ParallelismChanged once. The return then stops the rejected value from being flagged
            // or announced. For example, typing 4 while a GPU is selected ends with Parallelism at
            // 1 and the manual flag unchanged.
            SetParallelismProgrammatically(1);
            return;
        }

        // プログラムによる設定時はフラグを立てない
        if (!_isSettingParallelismProgrammatically)
        {
            // A programmatic write never clears an existing manual flag; only
            // ResetManualParallelismFlag does.
            _isParallelismManuallySet = true;
        }
        ParallelismChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Turning the limit on for a TorchSharp trainer pins parallelism to 1. Turning it off leaves
    /// the current value as is and only re-enables editing.
    /// </summary>
    partial void OnUseTrainerThreadLimitChanged(bool value)
    {
        if (value && IsTorchSharpTrainerSelected)
        {
            SetParallelismProgrammatically(1);
        }
        OnPropertyChanged(nameof(IsParallelismEnabled));
    }
}
