/*
 * Lets the user pick the CPU or CUDA training runtime, then download, delete or test it, and
 * remembers the pick in user settings. InitializeAsync restores the saved pick, or chooses one
 * from the installed state of both runtimes, and then loads status through RefreshCoreAsync.
 * Changing SelectedRuntime clears what is shown, saves the pick, removes interrupted downloads of
 * the other runtime and reloads status. The download, delete and test commands are enabled or
 * disabled by IsDownloading, IsTestingGpu and Info. Results from async calls are dropped if the
 * selected runtime changed while they ran. DownloadAsync creates _cts, and Cancel and
 * ConfirmCloseWhileDownloading cancel it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.Infrastructure;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin;
using GalreMex.Services.GpuPlugin.Models;
using Serilog;

namespace GalreMex.ViewModels.Settings;

/// <summary>
/// AI CPU/GPU プラグイン管理画面の ViewModel。
/// ランタイム (CPU / CUDA) を選んで DL / 削除でき、選択はユーザー設定 (ui.gpuPluginRuntime) に永続化して次回起動時に復元する。
/// </summary>
public sealed partial class GpuPluginManagementViewModel : ObservableObject
{
    /// <summary>
    /// Title of the dialog raised by ConfirmCudaDriverBeforeDownload; it is public so other code
    /// can use the same text.
    /// </summary>
    public const string DriverWarningDialogTitle = "GPU ドライバの確認";

    /// <summary>
    /// Only the manager is required. Each optional service below just turns off the feature that
    /// uses it: no diagnostics disables testing, no dialog skips confirmations and restart offers,
    /// and no settings or context skips saving the pick.
    /// </summary>
    private readonly IGpuPluginManager _manager;
    private readonly IGpuDiagnosticsService? _diagnostics;
    private readonly IDialogService? _dialogService;
    private readonly IAppRestartService? _restartService;
    private readonly ICudaDriverProbe? _driverProbe;
    /// <summary>
    /// Passed to CudaDriverRequirement.IsSatisfied and Format; the probe result is checked against
    /// it before a CUDA download.
    /// </summary>
    private readonly int _minimumDriverCudaVersion;
    private readonly AppSettings? _appSettings;
    private readonly IAppContext? _appContext;
    /// <summary>
    /// Exists only while a download runs. DownloadAsync disposes it and sets it to null in its
    /// finally block, so Cancel and ConfirmCloseWhileDownloading do nothing when no download is
    /// active.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// InitializeAsync で初期ランタイムを決める間は true。
    /// その間の SelectedRuntime 変更では選択の保存・状態の再取得を行わない。
    /// </summary>
    private bool _initializing;

    /// <summary>
    /// Set by OnSelectedRuntimeChanged while _initializing is true. InitializeAsync clears it
    /// before its two status lookups and reads it afterwards, so a pick made during those awaits
    /// wins over ChooseInitialRuntime.
    /// </summary>
    private bool _userChangedRuntimeDuringInitialize;

    public GpuPluginManagementViewModel(
        IGpuPluginManager manager,
        IGpuDiagnosticsService? diagnostics = null,
        IDialogService? dialogService = null,
        IAppRestartService? restartService = null,
        ICudaDriverProbe? driverProbe = null,
        int minimumDriverCudaVersion = 12000,
        AppSettings? appSettings = null,
        IAppContext? appContext = null)
    {
        // Throws ArgumentNullException when no manager is given; every other dependency may be
        // null.
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _diagnostics = diagnostics;
        _dialogService = dialogService;
        _restartService = restartService;
        _driverProbe = driverProbe;
        _minimumDriverCudaVersion = minimumDriverCudaVersion;
        _appSettings = appSettings;
        _appContext = appContext;
    }

    /// <summary>ホスト側の再起動依頼（この画面の設定保存を含む）。未設定なら IAppRestartService で再起動する。</summary>
    public Func<bool>? HostRestart { get; set; }

    /// <summary>DL 進捗バーの見積もり母数（Content-Length が無いときだけ使う）。</summary>
    private long EstimatedTotalBytes =>
        SelectedRuntime == RuntimeKind.Cuda ? 2700L * 1024 * 1024 : 75L * 1024 * 1024;

    /// <summary>
    /// Generated SelectedRuntime property; the attributes also refresh the description text and
    /// both radio-button properties when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RuntimeDescription))]
    [NotifyPropertyChangedFor(nameof(IsCpuSelected))]
    [NotifyPropertyChangedFor(nameof(IsCudaSelected))]
    private RuntimeKind _selectedRuntime;

    /// <summary>
    /// ランタイム切替時は表示中の状態を捨てる。初期化中以外は選択を保存し、他ランタイムの中断 DL を削除して状態を取り直す。
    /// </summary>
    partial void OnSelectedRuntimeChanged(RuntimeKind value)
    {
        // These are cleared even during initialization, so data from the previous runtime is never
        // shown. Clearing Info also disables download, delete and test until the next refresh sets
        // it again.
        Info = null;
        DiagnosticsResult = null;
        ErrorMessage = null;
        // During initialization the change is only recorded; InitializeAsync then saves it and
        // runs the first refresh itself.
        if (_initializing)
        {
            _userChangedRuntimeDuringInitialize = true;
            return;
        }
        // The refresh task is not awaited. RefreshCoreAsync catches manager failures itself, and
        // if the user switches again first, that refresh sees a different SelectedRuntime and
        // drops its result.
        PersistSelectedRuntime(value);
        TryRemoveInterruptedDownloadsExcept(value);
        _ = RefreshCoreAsync(invalidateDiagnostics: false);
    }

    /// <summary>ラジオボタン用の CPU 選択プロパティ。</summary>
    public bool IsCpuSelected
    {
        get => SelectedRuntime == RuntimeKind.Cpu;
        // A false write is ignored, so when a radio button is unchecked the selection does not
        // switch back; only the checked button sets it.
        set { if (value) { SelectedRuntime = RuntimeKind.Cpu; } }
    }

    /// <summary>ラジオボタン用の CUDA 選択プロパティ。</summary>
    public bool IsCudaSelected
    {
        get => SelectedRuntime == RuntimeKind.Cuda;
        set { if (value) { SelectedRuntime = RuntimeKind.Cuda; } }
    }

    /// <summary>選択中ランタイムの説明文（CUDA は libtorch 内包の旨を併記）。</summary>
    public string RuntimeDescription => SelectedRuntime == RuntimeKind.Cuda
        ? "CUDA 版: NVIDIA GPU での加速学習用。CPU 学習に必要な libtorch も内包するため、これを入れれば CPU 版は不要です。"
        : "CPU 版: ニューラルネット (MLP) 学習に必要な軽量ランタイム。GPU は不要です。NVIDIA GPU で加速したい場合は CUDA 版を選んでください。";

    /// <summary>
    /// Every change re-evaluates the status texts and the enabled state of the download, delete and
    /// test commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusDisplay))]
    [NotifyPropertyChangedFor(nameof(InstalledVersionDisplay))]
    [NotifyPropertyChangedFor(nameof(CanDownload))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestGpuCommand))]
    private GpuPluginInfo? _info;

    /// <summary>
    /// Also controls CancelCommand, whose CanExecute is this flag, and CanChangeRuntime, which
    /// locks the runtime choice while a download runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownload))]
    [NotifyPropertyChangedFor(nameof(CanChangeRuntime))]
    [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))]
    [NotifyPropertyChangedFor(nameof(DownloadProgressPercent))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestGpuCommand))]
    private bool _isDownloading;

    /// <summary>
    /// Raw bytes reported through the download progress callback; DownloadProgressPercent and
    /// DownloadedBytesDisplay are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressPercent))]
    [NotifyPropertyChangedFor(nameof(DownloadedBytesDisplay))]
    private long _downloadedBytes;

    /// <summary>
    /// Stays null until a progress report carries a positive total. Until then the percentage uses
    /// EstimatedTotalBytes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressPercent))]
    [NotifyPropertyChangedFor(nameof(DownloadedBytesDisplay))]
    private long? _totalBytes;

    /// <summary>
    /// During Extracting the bar is indeterminate and the label switches to the extracting text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadStatusText))]
    [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))]
    private GpuDownloadPhase _downloadPhase;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Cleared by refreshes after a runtime switch, install or delete, so a test result is never
    /// shown for files that have changed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiagnosticsSummary))]
    [NotifyPropertyChangedFor(nameof(HasDiagnosticsResult))]
    [NotifyPropertyChangedFor("IsGpuDiagnostics")]
    private GpuDiagnosticsResult? _diagnosticsResult;

    /// <summary>
    /// While true, downloading, deleting, testing again and switching runtime are all disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownload))]
    [NotifyPropertyChangedFor(nameof(CanChangeRuntime))]
    [NotifyCanExecuteChangedFor(nameof(TestGpuCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    private bool _isTestingGpu;

    /// <summary>DL / 動作確認（ネットワーク・プロセス・libtorch ロード）の実行中は、結果の取り違えを避けるためランタイム切替を禁止する。</summary>
    public bool CanChangeRuntime => !IsDownloading && !IsTestingGpu && !_initializing;

    /// <summary>
    /// _initializing is a plain field, so the CanChangeRuntime notification is raised here by hand.
    /// Setting the same value again raises nothing.
    /// </summary>
    private void SetInitializing(bool value)
    {
        if (_initializing == value) { return; }
        _initializing = value;
        OnPropertyChanged(nameof(CanChangeRuntime));
    }

    /// <summary>
    /// A null result or null status gives "(未実行)". The first Ok arm applies only when VramTotalMb
    /// has a value, e.g. 8192 adds "/ 8192 MB / Driver …"; without it only the GPU name is shown.
    /// </summary>
    public string DiagnosticsSummary => DiagnosticsResult?.Status switch
    {
        GpuDiagnosticsStatus.Ok when DiagnosticsResult.VramTotalMb is { } vram =>
            $"OK - {DiagnosticsResult.GpuName} / {vram} MB / Driver {DiagnosticsResult.DriverVersion}",
        GpuDiagnosticsStatus.Ok => $"OK - {DiagnosticsResult.GpuName}",
        GpuDiagnosticsStatus.LibtorchRuntimeMissing => "未配置",
        GpuDiagnosticsStatus.LibtorchRuntimeVersionMismatch => "バージョン不一致 (更新が必要)",
        GpuDiagnosticsStatus.LibtorchRuntimeRestartRequired => "配置済み (アプリの再起動が必要)",
        GpuDiagnosticsStatus.CudaDriverMissing => "NVIDIA ドライバ未検出",
        GpuDiagnosticsStatus.CudaDriverTooOld => "NVIDIA ドライバが古い (ドライバの更新が必要)",
        GpuDiagnosticsStatus.GpuNotSupported => "CUDA 利用不可 (再起動後に再試行してください)",
        GpuDiagnosticsStatus.ComputeFailed => "libtorch ロード失敗",
        _ => "(未実行)"
    };

    public bool HasDiagnosticsResult => DiagnosticsResult is not null;

    /// <summary>CUDA 版の動作確認が成功した結果を表示しているか。</summary>
    public bool IsGpuDiagnostics =>
        DiagnosticsResult?.Status == GpuDiagnosticsStatus.Ok && SelectedRuntime == RuntimeKind.Cuda;

    /// <summary>
    /// Testing needs a diagnostics service and an Info whose status is not NotInstalled. Info is
    /// null right after a runtime switch, so testing stays disabled until the refresh completes.
    /// </summary>
    public bool CanTestGpu => !IsTestingGpu && !IsDownloading && _diagnostics is not null &&
        Info is not null && Info.Status != GpuPluginStatus.NotInstalled;

    public double DownloadProgressPercent
    {
        get
        {
            // When no download is running the value is 0, so leftover byte counts never show.
            if (!IsDownloading) { return 0; }
            // A missing or zero total falls back to the estimate. For CUDA that is 2700 MiB =
            // 2,831,155,200 bytes, so 1,415,577,600 bytes received shows 50%.
            var total = TotalBytes is > 0 ? TotalBytes.Value : EstimatedTotalBytes;
            var percent = (DownloadedBytes * 100.0) / total;
            // The estimate can be smaller than the real size, so the value is capped at 100.
            return Math.Min(100, percent);
        }
    }

    public string DownloadedBytesDisplay
    {
        get
        {
            // Sizes are in MiB with one decimal. For example, 78,643,200 of 157,286,400 bytes
            // gives "75.0 / 150.0 MB"; with no known total it gives just "75.0 MB".
            var mb = DownloadedBytes / 1024.0 / 1024.0;
            return TotalBytes is > 0 ? $"{mb:F1} / {TotalBytes.Value / 1024.0 / 1024.0:F1} MB" : $"{mb:F1} MB";
        }
    }

    /// <summary>進捗表示のラベル。Downloading はダウンロード中の表示、Extracting は zip 展開中の表示（展開中は進捗が固定されるため明示する）。</summary>
    public string DownloadStatusText => DownloadPhase == GpuDownloadPhase.Extracting
        ? "展開中..." : "ダウンロード中...";

    /// <summary>
    /// The byte count stops changing while the zip is extracted, so the bar switches to
    /// indeterminate only in that phase.
    /// </summary>
    public bool IsProgressIndeterminate => IsDownloading && DownloadPhase == GpuDownloadPhase.Extracting;

    /// <summary>
    /// A null Info, as after a switch or a failed refresh, shows "状態未取得".
    /// </summary>
    public string StatusDisplay => Info?.Status switch
    {
        GpuPluginStatus.NotInstalled => "未配置",
        GpuPluginStatus.Installed => "配置済み (バージョン一致)",
        GpuPluginStatus.VersionMismatch => "配置済み (バージョン不一致、更新推奨)",
        GpuPluginStatus.Corrupted => "破損 (再インストール推奨)",
        _ => "状態未取得"
    };

    public string InstalledVersionDisplay => Info?.InstalledVersion ?? "(未配置)";

    public string ExpectedVersionDisplay => Info?.ExpectedVersion ?? "(未取得)";

    /// <summary>
    /// Downloading is allowed for NotInstalled, VersionMismatch and Corrupted, and blocked only for
    /// Installed or while Info is unknown.
    /// </summary>
    public bool CanDownload => !IsDownloading && !IsTestingGpu && Info is not null &&
        Info.Status != GpuPluginStatus.Installed;

    /// <summary>画面表示時の初期化。永続化された選択ランタイムを復元し、なければ installed を優先して判定する。</summary>
    public async Task InitializeAsync()
    {
        // Set before anything else, so the SelectedRuntime assignments below are only recorded,
        // not saved or refreshed.
        SetInitializing(true);
        try
        {
            // Only the exact strings "cpu" and "cuda" restore a pick. Null, missing settings or
            // any other text fall through to detection.
            var restored = ParseRuntime(_appSettings?.Ui.GpuPluginRuntime);
            if (restored is { } kind)
            {
                // The value is already saved, and the refresh runs at the end, so the handler's
                // early return loses nothing here.
                SelectedRuntime = kind;
            }
            else
            {
                // Cleared just before the awaits, so only a change made during these lookups
                // counts.
                _userChangedRuntimeDuringInitialize = false;
                // Both lookups run one after the other and use CancellationToken.None, so they
                // cannot be cancelled.
                var cuda = await _manager.GetCurrentInfoAsync(RuntimeKind.Cuda, CancellationToken.None);
                var cpu = await _manager.GetCurrentInfoAsync(RuntimeKind.Cpu, CancellationToken.None);
                // The change handler skipped saving during initialization, so the user's pick is
                // saved here.
                if (_userChangedRuntimeDuringInitialize)
                {
                    // 初期化中にユーザーが選択を変えた場合はその選択を優先し、永続化しておく。
                    PersistSelectedRuntime(SelectedRuntime);
                }
                else
                {
                    // No status is saved and the user made no pick, so the installed state of both
                    // runtimes decides.
                    SelectedRuntime = ChooseInitialRuntime(cuda.Status, cpu.Status);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed lookup leaves the current selection as it is; the refresh below still runs.
            Log.Warning(ex, "[GpuPluginManagement] 初期ランタイム判定に失敗、既定 (CPU) で表示");
        }
        finally
        {
            // Cleared even after an exception, so switching runtime becomes possible again.
            SetInitializing(false);
        }

        // Runs after the flag is cleared and outside the try block. RefreshCoreAsync handles its
        // own errors, and the first load always discards any old diagnostics.
        await RefreshCoreAsync(invalidateDiagnostics: true);
    }

    /// <summary>
    /// 永続化された選択がない場合に表示する初期ランタイム。
    /// CUDA が配置済みなら CUDA、CPU が配置済みなら CPU、
    /// それ以外は CUDA が未配置でなければ（不一致・破損）CUDA、未配置なら CPU を既定にする。
    /// </summary>
    public static RuntimeKind ChooseInitialRuntime(GpuPluginStatus cudaStatus, GpuPluginStatus cpuStatus)
    {
        // Examples: CUDA Corrupted with CPU Installed gives Cpu, because the second check comes
        // first. CUDA VersionMismatch with CPU NotInstalled gives Cuda. Both NotInstalled gives
        // Cpu.
        if (cudaStatus == GpuPluginStatus.Installed)
        {
            return RuntimeKind.Cuda;
        }
        if (cpuStatus == GpuPluginStatus.Installed)
        {
            return RuntimeKind.Cpu;
        }
        if (cudaStatus != GpuPluginStatus.NotInstalled)
        {
            return RuntimeKind.Cuda;
        }
        return RuntimeKind.Cpu;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "CPU" or "Cuda" give null, and the initial runtime
    /// is then detected.
    /// </summary>
    private static RuntimeKind? ParseRuntime(string? value) => value switch
    {
        "cpu" => RuntimeKind.Cpu,
        "cuda" => RuntimeKind.Cuda,
        _ => null
    };

    /// <summary>
    /// The reverse of ParseRuntime. Any other enum value throws, and PersistSelectedRuntime catches
    /// and logs that.
    /// </summary>
    private static string ToPersistedValue(RuntimeKind runtime) => runtime switch
    {
        RuntimeKind.Cpu => "cpu",
        RuntimeKind.Cuda => "cuda",
        _ => throw new ArgumentOutOfRangeException(nameof(runtime), runtime, "未対応の RuntimeKind です。")
    };

    private void PersistSelectedRuntime(RuntimeKind runtime)
    {
        // Without settings or an app context the pick is silently kept only in memory for this
        // screen.
        if (_appSettings is null || _appContext is null) { return; }
        try
        {
            // The value in memory changes before the file is written, so if the save fails, the
            // in-memory settings still hold the new value and only a warning is logged.
            _appSettings.Ui.GpuPluginRuntime = ToPersistedValue(runtime);
            _appSettings.SaveUserSettingsToFile(_appContext.UserSettingsFilePath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GpuPluginManagement] ランタイム選択の保存に失敗: {Runtime}", runtime);
        }
    }

    private void TryRemoveInterruptedDownloadsExcept(RuntimeKind keep)
    {
        // Failures are logged and swallowed, so a cleanup error never blocks a runtime switch.
        try { _manager.RemoveInterruptedDownloadsExcept(keep); }
        catch (Exception ex) { Log.Warning(ex, "[GpuPluginManagement] 中断ダウンロードの削除に失敗: keep={Runtime}", keep); }
    }

    /// <summary>
    /// A manual refresh keeps the test result unless the returned Info differs from the current
    /// one.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => RefreshCoreAsync(invalidateDiagnostics: false);

    /// <summary>
    /// ストレージ状態と診断結果を取り直す。invalidateDiagnostics / 状態変化のいずれかの場合に診断結果を破棄する。
    /// </summary>
    private async Task RefreshCoreAsync(bool invalidateDiagnostics)
    {
        // Captured so the result can be checked against the current pick after the await.
        var requested = SelectedRuntime;
        try
        {
            var info = await _manager.GetCurrentInfoAsync(requested, CancellationToken.None);
            // await 中にランタイムが切り替わったら古い結果は捨てる。
            if (SelectedRuntime != requested) { return; }
            // The comparison uses GpuPluginInfo's Equals; any difference counts as a change and
            // clears the test result.
            var changed = !Equals(Info, info);
            Info = info;
            if (invalidateDiagnostics || changed)
            {
                DiagnosticsResult = null;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[GpuPluginManagement] GetCurrentInfo 失敗");
            // The message is set only if the runtime is unchanged and no message is already shown,
            // so a download or delete error set just before this refresh is not overwritten.
            if (SelectedRuntime == requested && string.IsNullOrEmpty(ErrorMessage))
            {
                ErrorMessage = "状態取得に失敗しました: " + ex.Message;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // Captured once; CanChangeRuntime also locks switching while IsDownloading is true.
        var runtime = SelectedRuntime;
        // The driver check runs before any state changes, so declining leaves the screen
        // untouched.
        if (!ConfirmCudaDriverBeforeDownload(runtime))
        {
            return;
        }
        ErrorMessage = null;
        // Progress is reset before IsDownloading turns on, so the bar starts at 0 rather than at
        // the last run's value.
        DownloadedBytes = 0;
        TotalBytes = null;
        DownloadPhase = GpuDownloadPhase.Downloading;
        IsDownloading = true;
        _cts = new CancellationTokenSource();
        var installed = false;
        try
        {
            // Progress<T> posts callbacks to the SynchronizationContext captured here, so the
            // bound properties are updated on that context.
            var progress = new Progress<GpuDownloadProgress>(p =>
            {
                DownloadPhase = p.Phase;
                DownloadedBytes = p.DownloadedBytes;
                // Reports without a positive total keep the last known total instead of resetting
                // it to null.
                if (p.TotalBytes is > 0) { TotalBytes = p.TotalBytes; }
            });
            await _manager.InstallOrUpdateAsync(runtime, progress, _cts.Token);
            installed = true;
        }
        catch (OperationCanceledException) when (_cts?.IsCancellationRequested == true)
        {
            ErrorMessage = "ダウンロードをキャンセルしました";
            Log.Information("[GpuPluginManagement] DL キャンセル");
        }
        catch (UnauthorizedAccessException ex)
        {
            ErrorMessage = ex.Message;
            Log.Warning(ex, "[GpuPluginManagement] 認証エラー");
        }
        catch (Exception ex)
        {
            // The message shown to the user is built by UserErrorGuidance.Download rather than
            // taken from the raw exception text.
            ErrorMessage = UserErrorGuidance.Download(ex);
            Log.Error(ex, "[GpuPluginManagement] DL 失敗");
        }
        finally
        {
            // IsDownloading turns off first so the commands are enabled again. The refresh
            // discards old test results because files may have changed, even after a failure or a
            // cancel.
            IsDownloading = false;
            _cts?.Dispose();
            _cts = null;
            await RefreshCoreAsync(invalidateDiagnostics: true);
        }

        // The restart is offered only after a successful install, and after the refresh, so the
        // new status is shown behind the dialog.
        if (installed)
        {
            OfferRestartAfterInstall();
        }
    }

    /// <summary>
    /// CUDA 版の DL 前にドライバ対応 CUDA バージョンを確認する。必要版未満なら「続行 / キャンセル」の確認を出す。
    /// ドライバ未検出・ドライバが古い PC で約 2.6GB の無駄な DL を事前に避けられる。
    /// </summary>
    private bool ConfirmCudaDriverBeforeDownload(RuntimeKind runtime)
    {
        // Non-CUDA downloads, or a missing probe or dialog service, skip the check and go ahead.
        if (runtime != RuntimeKind.Cuda || _driverProbe is null || _dialogService is null)
        {
            return true;
        }

        var detected = _driverProbe.TryGetDriverCudaVersion();
        if (CudaDriverRequirement.IsSatisfied(detected, _minimumDriverCudaVersion))
        {
            return true;
        }

        var required = CudaDriverRequirement.Format(_minimumDriverCudaVersion);
        // The text differs for an undetected driver (null) and a driver that reports a version
        // that is too low.
        var current = detected is null
            ? "この PC では NVIDIA ドライバを検出できませんでした。"
            : $"この PC の NVIDIA ドライバは CUDA {CudaDriverRequirement.Format(detected.Value)} までの対応です " +
              $"(CUDA 版の動作には CUDA {required} 以上が必要)。";
        Log.Information("[GpuPluginManagement] CUDA 版 DL 前のドライバ確認: 検出={Detected} 必要={Required}",
            detected, _minimumDriverCudaVersion);
        // The user's answer is returned: true continues the download, false stops it before
        // anything changes.
        return _dialogService.Confirm(
            current + "\n\nこのままダウンロードしても GPU 加速を利用できない可能性があります (約 2.6GB)。\n" +
            "NVIDIA GPU を搭載していない場合は「CPU 版」を選んでください。\n" +
            "GPU がある場合は NVIDIA ドライバを最新版に更新すると解消することがあります。\n\n" +
            "それでもダウンロードを続行しますか？",
            DriverWarningDialogTitle);
    }

    /// <summary>
    /// DL 完了後の再起動依頼。新しいランタイムの反映にはアプリ再起動が必要なため、確認ダイアログで再起動を促す。
    /// </summary>
    private void OfferRestartAfterInstall()
    {
        if (_dialogService is null) { return; }
        // HostRestart is read once, so the dialog text and the restart path always match.
        var host = HostRestart;
        if (!_dialogService.Confirm(
                host is null
                    ? "学習ランタイムのダウンロードが完了しました。\n反映にはアプリの再起動が必要です。今すぐ再起動しますか？（いいえ＝次回起動時に有効）"
                    : "学習ランタイムのダウンロードが完了しました。\n反映にはアプリの再起動が必要です。この画面で変更した設定を保存して、今すぐ再起動しますか？（いいえ＝次回起動時に有効）",
                title: "再起動が必要"))
        {
            return;
        }
        // RequestRestart tries HostRestart first and then the restart service; the message appears
        // only if neither starts a restart.
        if (!RequestRestart(host))
        {
            ErrorMessage = "自動再起動に失敗しました。お手数ですがアプリを手動で再起動してください。";
        }
    }

    /// <summary>
    /// CanExecute is IsDownloading, and IsDownloading's attributes requery this command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsDownloading))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// ランタイムの DL 中に画面を閉じる前の確認。InstallOrUpdateAsync は閉じても裏で続くため、放置すると受信を続ける。
    /// OK なら DL を中断して true（受け取った分は残り、次回の DL で続きから再開される）。
    /// </summary>
    public bool ConfirmCloseWhileDownloading()
    {
        if (!IsDownloading) { return true; }
        // With no dialog service the download is cancelled without asking and closing is allowed.
        if (_dialogService is not null &&
            !_dialogService.Confirm(
                DownloadPhase == GpuDownloadPhase.Extracting
                    ? "学習ランタイムを展開中です（まもなく終わります）。" + Environment.NewLine + Environment.NewLine +
                      "設定画面を閉じると展開を取り消します（ダウンロードしたファイルは残り、次に「ダウンロード / 更新」を押すと展開からやり直します）。" + Environment.NewLine +
                      "閉じますか？（いいえ＝展開を続けます）"
                    : "学習ランタイムをダウンロード中です。" + Environment.NewLine + Environment.NewLine +
                      "設定画面を閉じるとダウンロードを中断します（受け取った分は保存され、次に「ダウンロード / 更新」を押すと続きから再開します）。" + Environment.NewLine +
                      "閉じますか？（いいえ＝ダウンロードを続けます）",
                title: "ダウンロード中"))
        {
            return false;
        }

        // Only cancellation is requested here; DownloadAsync's catch and finally blocks reset the
        // state afterwards.
        _cts?.Cancel();
        return true;
    }

    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private async Task UninstallAsync()
    {
        ErrorMessage = null;
        var pendingRestart = false;
        // Captured so a later pending-restart step targets the runtime that was actually deleted.
        var runtime = SelectedRuntime;
        try
        {
            var outcome = await _manager.UninstallAsync(runtime);
            // Only PendingRestart leads to the restart dialog; any other outcome just refreshes
            // the status.
            pendingRestart = outcome == UninstallOutcome.PendingRestart;
        }
        catch (Exception ex)
        {
            ErrorMessage = "削除に失敗しました: " + ex.Message;
            Log.Error(ex, "[GpuPluginManagement] Uninstall 失敗");
        }
        finally
        {
            // Refreshing in finally updates the status even when the delete threw.
            await RefreshCoreAsync(invalidateDiagnostics: true);
        }

        if (pendingRestart)
        {
            HandlePendingRestart(runtime);
        }
    }

    /// <summary>
    /// 削除は DLL ロード中で不可 → 再起動の確認ダイアログを出し、承諾なら削除を予約して再起動する
    /// （削除は再起動時に実行される）。
    /// </summary>
    private void HandlePendingRestart(RuntimeKind runtime)
    {
        // Without a dialog the user cannot agree to a restart, so only a message is shown and
        // nothing is scheduled.
        if (_dialogService is null)
        {
            ErrorMessage = "学習ランタイムは使用中のため削除できません。アプリを再起動してから削除してください。";
            return;
        }
        var host = HostRestart;
        if (!_dialogService.Confirm(
                host is null
                    ? "削除するにはアプリの再起動が必要です。\n今すぐ再起動して削除しますか？（いいえ＝削除しません）"
                    : "削除するにはアプリの再起動が必要です。\nこの画面で変更した設定を保存して、今すぐ再起動して削除しますか？（いいえ＝削除しません）",
                title: "再起動して削除"))
        {
            return;
        }
        // The delete is scheduled only after the user agrees. If scheduling fails, the restart is
        // skipped so the app does not restart for nothing.
        if (!_manager.SchedulePendingUninstall(runtime))
        {
            ErrorMessage = "削除の予約に失敗しました。アプリ終了後に手動でフォルダを削除してください。";
            return;
        }
        if (!RequestRestart(host))
        {
            ErrorMessage = "自動再起動に失敗しました。手動で再起動してください（再起動時に削除されます）。";
        }
    }

    /// <summary>HostRestart → IAppRestartService の順に試す。どちらも再起動を開始できなければ false。</summary>
    private bool RequestRestart(Func<bool>? host) =>
        (host is not null && host()) || (_restartService is not null && _restartService.Restart());

    /// <summary>
    /// Same conditions as CanTestGpu except for the diagnostics service; it is re-evaluated through
    /// the NotifyCanExecuteChangedFor attributes on Info, IsDownloading and IsTestingGpu.
    /// </summary>
    private bool CanUninstall => !IsDownloading && !IsTestingGpu && Info is not null &&
        Info.Status != GpuPluginStatus.NotInstalled;

    [RelayCommand(CanExecute = nameof(CanTestGpu))]
    private async Task TestGpuAsync()
    {
        // Guards direct calls; the command's CanTestGpu already requires a diagnostics service.
        if (_diagnostics is null) { return; }
        ErrorMessage = null;
        IsTestingGpu = true;
        try
        {
            var runtime = SelectedRuntime;
            // Uses CancellationToken.None, so a running test cannot be cancelled.
            var result = await _diagnostics.RunDiagnosticsAsync(runtime, CancellationToken.None);
            // await 中に切り替わった場合は古い結果を捨てる。
            if (SelectedRuntime != runtime) { return; }
            DiagnosticsResult = result;
        }
        catch (Exception ex)
        {
            ErrorMessage = "動作確認に失敗しました: " + ex.Message;
            Log.Error(ex, "[GpuPluginManagement] 動作確認失敗");
            // A failure is also stored as a ComputeFailed result, so the summary shows the
            // load-failure text next to the error message.
            DiagnosticsResult = new GpuDiagnosticsResult(GpuDiagnosticsStatus.ComputeFailed, null, null, null, ex.Message);
        }
        finally
        {
            // Cleared in finally, so the other commands and runtime switching become available
            // again even after an exception.
            IsTestingGpu = false;
        }
    }
}
