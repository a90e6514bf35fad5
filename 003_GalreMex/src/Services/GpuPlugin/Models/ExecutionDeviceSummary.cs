/*
 * Builds the on-screen summary of where neural-network training and prediction will run, from the
 * runtime state, the requested device mode and the CUDA flags. Build checks its conditions in a
 * fixed priority order and returns at the first match, so earlier checks hide later ones.
 * DescribeRuntimeProblem supplies the reason text only for the first check.
 */
namespace GalreMex.Services.GpuPlugin.Models;

public record ExecutionDeviceSummary(ExecutionDeviceOutcome Outcome, string Headline, string Reason, bool IsWarning, string? DeviceName)
{
    /// <summary>
    /// 画面に表示する要約を組み立てる。<paramref name="mode"/> はユーザが選んだ要求、<paramref name="runtimeAvailability"/> は
    /// 配置済みランタイムの状態、<paramref name="isCudaAvailable"/> は配置済みランタイムが GPU で実行できるか (未判定なら null)。
    /// <para><paramref name="isCudaAwaitingRestart"/> は「CUDA 版が配置済みだが、現プロセスには未読み込み」の状態。
    /// この場合は「アプリを再起動せよ」と案内する。</para>
    /// </summary>
    public static ExecutionDeviceSummary Build(
        GalreMex.DeviceMode mode,
        GalreMex.Infrastructure.GpuPlugin.LibtorchRuntimeAvailability runtimeAvailability,
        bool? isCudaAvailable,
        bool isCudaAwaitingRestart,
        bool isCudaVersionMismatch,
        string? gpuName)
    {
        // Any runtime state other than Available wins over every other input, so even CPU mode
        // reports Unavailable here.
        if (runtimeAvailability != GalreMex.Infrastructure.GpuPlugin.LibtorchRuntimeAvailability.Available)
        {
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.Unavailable,
                "ニューラルネットの学習・予測は実行できません",
                DescribeRuntimeProblem(runtimeAvailability),
                IsWarning: true,
                DeviceName: null);
        }

        // Forced CPU is checked before any CUDA flag, so isCudaAvailable and the other CUDA flags
        // are ignored in this mode.
        if (mode == GalreMex.DeviceMode.Cpu)
        {
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.Cpu,
                "ニューラルネットを CPU で学習・予測します",
                "実行デバイスが「CPU 強制」に設定されています。GPU を使うには「自動 (Auto)」または「GPU 強制」を選んでください。",
                IsWarning: false,
                DeviceName: null);
        }

        // Only an explicit true selects GPU; null and false fall through. DeviceName is gpuName as
        // given and may be null.
        if (isCudaAvailable == true)
        {
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.Gpu,
                "ニューラルネットを GPU で学習・予測します",
                Reason: null,
                IsWarning: false,
                DeviceName: gpuName);
        }

        // This is checked before the version mismatch, so if both flags are true the summary asks
        // for a restart.
        if (isCudaAwaitingRestart)
        {
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.CudaAwaitingRestart,
                "CUDA 版の学習ランタイムがまだ読み込まれていません",
                "配置は完了していますが、読み込みは起動時にしか行われません。アプリを再起動すると読み込まれ、GPU を使えるかどうかを判定できます。再起動後も GPU にならない場合は「動作確認」で理由を確認してください。",
                IsWarning: true,
                DeviceName: null);
        }

        // For example, in Auto mode the reason gets the "using CPU" note plus the delete hint. In
        // forced GPU mode it gets the "will be aborted" note and an empty extra note.
        if (isCudaVersionMismatch)
        {
            // 強制 GPU では CPU に落ちず開始時に中断されるため、Auto とは説明を分ける。
            string modeNote = mode == GalreMex.DeviceMode.Gpu
                ? "このままでは学習・予測の開始時に中断されます。"
                : "いまは自動判定で CPU を使っています。";
            // 「CUDA 版を使わない」案内も強制 GPU では矛盾する (CPU で走る選択肢は無い)ため Auto のときだけ出す。
            string otherNote = mode == GalreMex.DeviceMode.Gpu
                ? string.Empty
                : "CUDA 版を使わない場合は、「CUDA 版」を選んで「削除」してください。";

            // The reason is joined in a fixed order: the mismatch fact, the mode note, the
            // update-and-restart steps, then the optional delete hint.
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.CudaVersionMismatch,
                "CUDA 版の学習ランタイムの更新が必要です",
                "配置済みの CUDA 版が必要な版と違うため、読み込まれていません。" + modeNote
                    + "下で「CUDA 版」を選び、「ダウンロード / 更新」で更新してからアプリを再起動してください。" + otherNote,
                IsWarning: true,
                DeviceName: null);
        }

        // This is reached only when CUDA is undetermined and neither the restart flag nor the
        // mismatch flag is set.
        if (isCudaAvailable is null)
        {
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.Unknown,
                "GPU を利用できるか判定できません",
                "学習ランタイムの読み込み後に判定できます。アプリを再起動しても表示が変わらない場合は「動作確認」で詳細を確認してください。",
                IsWarning: false,
                DeviceName: null);
        }

        // isCudaAvailable == false
        if (mode == GalreMex.DeviceMode.Gpu)
        {
            // CUDA is false and GPU is forced, which is reported as a warning rather than falling
            // back to CPU.
            return new ExecutionDeviceSummary(
                ExecutionDeviceOutcome.GpuUnavailableButForced,
                "GPU 強制ですが GPU を利用できません",
                "この環境では CUDA を利用できません。このままでは学習の開始時に中断されます。「自動 (Auto)」または「CPU 強制」に切り替えてください。",
                IsWarning: true,
                DeviceName: null);
        }

        // CUDA is false and the mode is neither Cpu nor Gpu, so the summary reports the automatic
        // CPU choice.
        return new ExecutionDeviceSummary(
            ExecutionDeviceOutcome.Cpu,
            "ニューラルネットを CPU で学習・予測します",
            "この環境では CUDA を利用できないため、自動判定で CPU を選んでいます。",
            IsWarning: false,
            DeviceName: null);
    }

    /// <summary>
    /// Build only calls this for states other than Available. Any state not named below, including
    /// values added later, gets the generic message.
    /// </summary>
    private static string DescribeRuntimeProblem(GalreMex.Infrastructure.GpuPlugin.LibtorchRuntimeAvailability availability)
    {
        return availability switch
        {
            GalreMex.Infrastructure.GpuPlugin.LibtorchRuntimeAvailability.NotInstalled =>
                "学習ランタイム (libtorch) が配置されていません。下の「ダウンロード / 更新」で取得してください。",
            GalreMex.Infrastructure.GpuPlugin.LibtorchRuntimeAvailability.VersionMismatch =>
                "配置済みの学習ランタイム (libtorch) が必要な版と違います。下の「ダウンロード / 更新」で更新してください。",
            GalreMex.Infrastructure.GpuPlugin.LibtorchRuntimeAvailability.RestartRequired =>
                "学習ランタイムの配置は完了していますが、まだアプリを再起動していません。再起動すると有効になります。",
            _ => "学習ランタイム (libtorch) を利用できません。",
        };
    }
}
