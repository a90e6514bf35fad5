/*
 * Backs the settings dialog. The constructor copies values from an AppSettings instance into
 * bindable properties and records their starting values. ApplyToSettings writes the edited values
 * back: theme and accent changes go through IThemeService, and a JV-Link bitness change that needs
 * a restart is confirmed first. The settings are then saved with SaveToFile before
 * TryRestartIfRequired, as its summary requires. Window handling stays in the view through the
 * SaveRequested and CancelRequested events and through the ConfirmClose, OnWindowClosed and
 * OnDialogFinished calls. The GPU plugin sub-view-model asks for a host restart through
 * RequestRuntimeRestart, and the answer depends on how far the window has got in closing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.GpuPlugin.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.ViewModels.Settings;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Theming;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace GalreMex.ViewModels;

public partial class SettingsWindowViewModel : ObservableObject
{
    /// <summary>
    /// Shared settings object; ApplyToSettings and RevertJvLinkBitnessAfterSaveFailure write into
    /// it directly, so edits reach it only when those run.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly bool _initialErrorReportingEnabled;
    private readonly DeviceMode _initialDeviceMode;
    private readonly bool _initialUseMixedPrecision;
    /// <summary>
    /// Runtime probes, defaulted in the constructor unless arguments replace them, and called again
    /// on every read of ExecutionSummary.
    /// </summary>
    private readonly Func<LibtorchRuntimeAvailability> _getRuntimeAvailability;
    private readonly Func<bool?> _isCudaAvailable;
    private readonly Func<bool> _isCudaAwaitingRestart;
    private readonly Func<bool> _isCudaVersionMismatch;
    private readonly bool _initialShowUpdateAnnouncements;
    private readonly IThemeService? _themeService;
    private readonly IJvLinkSettingsLauncher? _jvLinkSettings;
    private readonly IDialogService? _dialogService;
    private readonly IAppRestartService? _restartService;
    /// <summary>
    /// Close-lifecycle flags: _windowClosed and _dialogFinished are set once by the view's
    /// callbacks, while the other three coordinate ConfirmClose with RequestRuntimeRestart.
    /// </summary>
    private bool _windowClosed;
    private bool _dialogFinished;
    private bool _closeConfirmed;
    private bool _confirmingClose;
    private bool _acceptedWhileConfirmingClose;
    /// <summary>
    /// _initialThemeMode is advanced by ApplyToSettings after the theme service applies a new mode;
    /// _initialJvLinkBitnessPreference is what a declined restart or a save failure falls back to.
    /// </summary>
    private JvLinkBitnessPreference _initialJvLinkBitnessPreference;
    private NordatraThemeMode _initialThemeMode;

    /// <summary>
    /// Held as an int carrying the enum's numeric value; the IsTheme* properties below are
    /// radio-button views of it that act only when set to true, so unchecking a button never
    /// changes the selection.
    /// </summary>
    [ObservablePropertyAttribute]
    private int _selectedThemeModeIndex;

    /// <summary>
    /// Set by ApplyToSettings when the user agrees to restart for a JV-Link change; cleared at the
    /// start of each apply and by RevertJvLinkBitnessAfterSaveFailure.
    /// </summary>
    public bool RestartRequired { get; private set; }

    /// <summary>
    /// Set by RequestRuntimeRestart when the GPU plugin asks for a host restart; nothing in this
    /// class resets it.
    /// </summary>
    public bool RuntimeRestartRequested { get; private set; }

    public bool IsThemeSystem
    {
        get => SelectedThemeModeIndex == (int)NordatraThemeMode.System;
        set
        {
            if (value)
                SelectedThemeModeIndex = (int)NordatraThemeMode.System;
        }
    }

    public bool IsThemeLight
    {
        get => SelectedThemeModeIndex == (int)NordatraThemeMode.Light;
        set
        {
            if (value)
                SelectedThemeModeIndex = (int)NordatraThemeMode.Light;
        }
    }

    public bool IsThemeDark
    {
        get => SelectedThemeModeIndex == (int)NordatraThemeMode.Dark;
        set
        {
            if (value)
                SelectedThemeModeIndex = (int)NordatraThemeMode.Dark;
        }
    }

    [ObservablePropertyAttribute]
    private string _selectedAccentPresetId = AccentPresets.BrightBlue.Id;
    public IReadOnlyList<AccentPresetOption> AccentPresetOptions { get; } = AccentPresetOption.CreateAll(AccentPresets.BrightBlue);

    /// <summary>
    /// Changes only the selection; nothing reaches the theme until ApplyToSettings.
    /// </summary>
    [RelayCommand]
    private void ResetAccentColor() => SelectedAccentPresetId = AccentPresets.BrightBlue.Id;

    // JV-Link 32/64bit 優先設定。
    [ObservablePropertyAttribute]
    private int _selectedJvLinkBitnessPreferenceIndex;

    /// <summary>
    /// Radio-button views of the bitness index, following the same pattern as the theme ones:
    /// assigning false is ignored.
    /// </summary>
    public bool IsJvLinkBitnessAuto
    {
        get => SelectedJvLinkBitnessPreferenceIndex == (int)JvLinkBitnessPreference.Auto;
        set
        {
            if (value)
                SelectedJvLinkBitnessPreferenceIndex = (int)JvLinkBitnessPreference.Auto;
        }
    }

    public bool IsJvLinkBitnessPreferX86
    {
        get => SelectedJvLinkBitnessPreferenceIndex == (int)JvLinkBitnessPreference.PreferX86;
        set
        {
            if (value)
                SelectedJvLinkBitnessPreferenceIndex = (int)JvLinkBitnessPreference.PreferX86;
        }
    }

    public bool IsJvLinkBitnessPreferX64
    {
        get => SelectedJvLinkBitnessPreferenceIndex == (int)JvLinkBitnessPreference.PreferX64;
        set
        {
            if (value)
                SelectedJvLinkBitnessPreferenceIndex = (int)JvLinkBitnessPreference.PreferX64;
        }
    }

    /// <summary>
    /// An int outside the enum is forced to 0, and that assignment re-enters this handler with 0,
    /// so the early return only skips notifying for the rejected value.
    /// </summary>
    partial void OnSelectedThemeModeIndexChanged(int value)
    {
        if (!Enum.IsDefined(typeof(NordatraThemeMode), value))
        {
            SelectedThemeModeIndex = 0;
            return;
        }

        OnPropertyChanged(nameof(IsThemeSystem));
        OnPropertyChanged(nameof(IsThemeLight));
        OnPropertyChanged(nameof(IsThemeDark));
    }

    /// <summary>
    /// Same guard as the theme index: out-of-range values are replaced by 0 before the three
    /// bitness radio properties are re-notified.
    /// </summary>
    partial void OnSelectedJvLinkBitnessPreferenceIndexChanged(int value)
    {
        if (!Enum.IsDefined(typeof(JvLinkBitnessPreference), value))
        {
            SelectedJvLinkBitnessPreferenceIndex = 0;
            return;
        }

        OnPropertyChanged(nameof(IsJvLinkBitnessAuto));
        OnPropertyChanged(nameof(IsJvLinkBitnessPreferX86));
        OnPropertyChanged(nameof(IsJvLinkBitnessPreferX64));
    }

    /// <summary>
    /// ErrorReportingEnabled, UseMixedPrecision and ShowUpdateAnnouncements are generated
    /// properties that also raise HasChanges; DeviceMode is hand-written because one change must
    /// refresh six dependents.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(HasChanges))]
    private bool _errorReportingEnabled;

    // 実行デバイス（AppSettings.Device）。Auto / Cpu / Gpu の三択。
    private DeviceMode _deviceMode;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(HasChanges))]
    private bool _useMixedPrecision;

    /// <summary>
    /// Dependents are raised only when SetProperty reports a real change, so re-selecting the
    /// current mode sends no notifications.
    /// </summary>
    public DeviceMode DeviceMode
    {
        get => _deviceMode;
        set
        {
            if (SetProperty(ref _deviceMode, value))
            {
                OnPropertyChanged(nameof(DeviceModeIsAuto));
                OnPropertyChanged(nameof(DeviceModeIsCpu));
                OnPropertyChanged(nameof(DeviceModeIsGpu));
                OnPropertyChanged(nameof(IsMixedPrecisionEnabled));
                OnPropertyChanged(nameof(ExecutionSummary));
                OnPropertyChanged(nameof(HasChanges));
            }
        }
    }

    // ラジオボタン binding 用。
    public bool DeviceModeIsAuto
    {
        get => DeviceMode == DeviceMode.Auto;
        set
        {
            if (value)
                DeviceMode = DeviceMode.Auto;
        }
    }

    public bool DeviceModeIsCpu
    {
        get => DeviceMode == DeviceMode.Cpu;
        set
        {
            if (value)
                DeviceMode = DeviceMode.Cpu;
        }
    }

    public bool DeviceModeIsGpu
    {
        get => DeviceMode == DeviceMode.Gpu;
        set
        {
            if (value)
                DeviceMode = DeviceMode.Gpu;
        }
    }

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(HasChanges))]
    private bool _showUpdateAnnouncements;

    // 混合精度は CUDA 前提。CPU 固定時は選択自体を無効表示。
    public bool IsMixedPrecisionEnabled => DeviceMode != DeviceMode.Cpu;

    /// <summary>
    /// Recomputed on every read: it calls all four probes again and reads ConfirmedGpuName, so it
    /// is refreshed by raising PropertyChanged from DeviceMode and from the GPU plugin handler.
    /// </summary>
    public ExecutionDeviceSummary ExecutionSummary =>
        ExecutionDeviceSummary.Build(
            DeviceMode,
            _getRuntimeAvailability(),
            _isCudaAvailable(),
            _isCudaAwaitingRestart(),
            _isCudaVersionMismatch(),
            ConfirmedGpuName);

    // 診断が Ok で、選択ランタイムが CUDA の場合だけ診断値の GpuName を採る。
    // それ以外は GpuName を渡さない。
    private string? ConfirmedGpuName
    {
        get
        {
            GpuPluginManagementViewModel? management = GpuPluginManagement;
            GpuDiagnosticsResult? result = management?.DiagnosticsResult;
            // A null management or null result also fails this pattern, which is why management!
            // below cannot be null.
            if (result is not { Status: GpuDiagnosticsStatus.Ok })
            {
                return null;
            }

            // Example: diagnostics Ok but a SelectedRuntime other than Cuda gives null, so the
            // summary gets no GPU name.
            if (management!.SelectedRuntime != RuntimeKind.Cuda)
            {
                return null;
            }

            return result.GpuName;
        }
    }

    // GPU plugin 側の状態変化に合わせて Device 実行サマリを再評価する。
    private void OnGpuPluginManagementPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three property names trigger a refresh; any other change on the
        // sub-view-model is ignored.
        if (e.PropertyName is nameof(GpuPluginManagementViewModel.DiagnosticsResult)
            or nameof(GpuPluginManagementViewModel.SelectedRuntime)
            or nameof(GpuPluginManagementViewModel.Info))
        {
            OnPropertyChanged(nameof(ExecutionSummary));
        }
    }

    // 変更判定。
    public bool HasChanges =>
        ErrorReportingEnabled != _initialErrorReportingEnabled ||
        DeviceMode != _initialDeviceMode ||
        UseMixedPrecision != _initialUseMixedPrecision ||
        ShowUpdateAnnouncements != _initialShowUpdateAnnouncements;

    // View 操作差し込み用の委譲（ウィンドウ参照は受けない）。
    public event Action? SaveRequested;
    /// <summary>
    /// Raised by the Cancel command; the view decides how to close.
    /// </summary>
    public event Action? CancelRequested;

    // GPU plugin 管理サブ ViewModel。
    public GpuPluginManagementViewModel? GpuPluginManagement { get; }

    // 投票（購入）設定。
    public VotingSettingsViewModel? Voting { get; }

    // 設定ウィンドウを開いている間だけ巻き戻し用に保持する。公開外部APIにしない。
    private string _initialAccentPresetId = AccentPresets.BrightBlue.Id;

    /// <summary>
    /// Only settings is required; every other dependency is optional and checked for null before
    /// use, while the probe delegates fall back to LibtorchRuntimeInventory.
    /// </summary>
    public SettingsWindowViewModel(
        AppSettings settings,
        GpuPluginManagementViewModel? gpuPluginManagement = null,
        VotingSettingsViewModel? voting = null,
        IThemeService? themeService = null,
        IJvLinkSettingsLauncher? jvLinkSettings = null,
        IDialogService? dialogService = null,
        IAppRestartService? restartService = null,
        IDeviceInfoProvider? deviceInfo = null,
        Func<LibtorchRuntimeAvailability>? getRuntimeAvailability = null,
        Func<bool?>? isCudaAvailable = null,
        Func<bool>? isCudaAwaitingRestart = null,
        Func<bool>? isCudaVersionMismatch = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _getRuntimeAvailability = getRuntimeAvailability ?? LibtorchRuntimeInventory.Evaluate;
        // With neither a delegate nor a device-info provider this probe yields null rather than
        // false.
        _isCudaAvailable = isCudaAvailable ?? (() => deviceInfo?.IsCudaAvailable());
        _isCudaAwaitingRestart = isCudaAwaitingRestart ?? LibtorchRuntimeInventory.IsCudaAwaitingRestart;
        _isCudaVersionMismatch = isCudaVersionMismatch ?? LibtorchRuntimeInventory.IsCudaVersionMismatch;
        GpuPluginManagement = gpuPluginManagement;
        Voting = voting;
        _themeService = themeService;
        _jvLinkSettings = jvLinkSettings;
        _dialogService = dialogService;
        _restartService = restartService;

        // UI トグルはここで初期化するため、Load 済みでない旧設定でも必ず非 null に揃える。
        _settings.Device ??= new DeviceSettings();

        // Each value is copied into both a baseline and the backing field directly, bypassing the
        // generated setters, so no notifications fire here and HasChanges starts false.
        _initialErrorReportingEnabled = _settings.Telemetry.ErrorReportingEnabled;
        _errorReportingEnabled = _initialErrorReportingEnabled;
        _initialDeviceMode = _settings.Device.Mode;
        _deviceMode = _initialDeviceMode;
        _initialUseMixedPrecision = _settings.Device.UseMixedPrecision;
        _useMixedPrecision = _initialUseMixedPrecision;
        // Normalizing before the read below makes the baseline match the normalized settings.
        _settings.NormalizeAnnouncementsAfterLoad();
        _initialShowUpdateAnnouncements = _settings.Announcements.ShowUpdateAnnouncements;
        _showUpdateAnnouncements = _initialShowUpdateAnnouncements;
        _initialThemeMode = _settings.Ui.ThemeMode;
        // Assigned through the generated setter, so OnSelectedThemeModeIndexChanged runs: an
        // out-of-range stored mode shows as index 0 while _initialThemeMode keeps the stored
        // value.
        SelectedThemeModeIndex = (int)_settings.Ui.ThemeMode;
        // 保存済み AccentColorId を preset へ解決し、初期化時に正規化する。
        _initialAccentPresetId = AccentPresets.Resolve(_settings.Ui.AccentColorId, AccentPresets.BrightBlue).Id;
        SelectedAccentPresetId = _initialAccentPresetId;

        // 値域外は Auto へ寄せる（Auto/X86/X64 なら保持）。
        _initialJvLinkBitnessPreference = Enum.IsDefined(typeof(JvLinkBitnessPreference), _settings.JvLink.BitnessPreference)
            ? _settings.JvLink.BitnessPreference
            : JvLinkBitnessPreference.Auto;
        SelectedJvLinkBitnessPreferenceIndex = (int)_initialJvLinkBitnessPreference;

        // HostRestart points at this instance so a plugin restart request comes back through
        // RequestRuntimeRestart; OnDialogFinished undoes it.
        if (GpuPluginManagement != null)
        {
            GpuPluginManagement.PropertyChanged += OnGpuPluginManagementPropertyChanged;
            GpuPluginManagement.HostRestart = RequestRuntimeRestart;
        }

        // Started without awaiting; the subscription above is already in place, so properties it
        // changes later refresh ExecutionSummary.
        GpuPluginManagement?.InitializeAsync();
    }

    /// <summary>View → VM。ウィンドウ操作を伴わないのでテストから直接呼べる。</summary>
    public void ApplyToSettings()
    {
        // Written in sequence: simple values, voting, theme, accent, then JV-Link bitness last,
        // since that step may show a confirmation and change the selection.
        _settings.Telemetry.ErrorReportingEnabled = ErrorReportingEnabled;
        _settings.Device.Mode = DeviceMode;
        _settings.Device.UseMixedPrecision = UseMixedPrecision;
        // Compared before assignment so NotifyAnnouncementSettingsChanged fires only on a real
        // change.
        bool announcementSettingsChanged =
            _settings.Announcements.ShowUpdateAnnouncements != ShowUpdateAnnouncements;
        _settings.Announcements.ShowUpdateAnnouncements = ShowUpdateAnnouncements;
        if (announcementSettingsChanged)
            _settings.NotifyAnnouncementSettingsChanged();

        // 投票設定を設定へ反映する。
        Voting?.ApplyToSettings();

        // 見た目: ダイアログ内で切り替えた場合は保存時に一度だけ IThemeService 経由で反映・保存する。
        NordatraThemeMode selectedThemeMode = (NordatraThemeMode)SelectedThemeModeIndex;
        // With a theme service and a changed mode, the service applies it and the baseline
        // advances, so a second ApplyToSettings does not call SetMode again; otherwise the mode
        // goes straight into settings.
        if (_themeService is not null && selectedThemeMode != _initialThemeMode)
        {
            _themeService.SetMode(selectedThemeMode);
            _initialThemeMode = selectedThemeMode;
        }
        else
        {
            _settings.Ui.ThemeMode = selectedThemeMode;
        }

        // アクセント色: 変更時のみ IThemeService で反映し、ID は常に設定へ保存する。
        if (_themeService is not null && SelectedAccentPresetId != _initialAccentPresetId)
        {
            // BrightBlue is passed as the fallback preset when resolving the selected id.
            AccentPreset preview = AccentPresets.Resolve(SelectedAccentPresetId, AccentPresets.BrightBlue);
            _themeService.SetAccentColor(preview.Color);
            _initialAccentPresetId = SelectedAccentPresetId;
        }

        // Written whether or not the service ran, so the id is stored even without a theme
        // service.
        _settings.Ui.AccentColorId = SelectedAccentPresetId;

        JvLinkBitnessPreference selectedPreference = (JvLinkBitnessPreference)SelectedJvLinkBitnessPreferenceIndex;
        // Reset on each apply so a previous apply's restart flag does not carry over.
        RestartRequired = false;

        // Only a change in whether PreferX64 is chosen asks for a restart: Auto to PreferX86 saves
        // silently, Auto to PreferX64 prompts; with no dialog service the new value is saved and
        // no restart is flagged.
        if (_dialogService is not null && IsEffectivelyX64First(selectedPreference) != IsEffectivelyX64First(_initialJvLinkBitnessPreference))
        {
            // The wording differs when a runtime restart is already pending, because the app
            // restarts anyway and the question is only whether to take the JV-Link change too.
            bool confirmed = _dialogService.Confirm(
                RuntimeRestartRequested
                    ? "学習ランタイムの変更を反映するため、アプリを再起動します。" + Environment.NewLine +
                    "使用する JV-Link の変更も反映しますか？（いいえ＝JV-Link は変更しません）"
                    : "使用する JV-Link の変更を反映するには、アプリの再起動が必要です。" + Environment.NewLine +
                    "今すぐ再起動しますか？（いいえ＝変更しません）",
                "JV-Link の設定変更");
            if (confirmed)
            {
                RestartRequired = true;
            }
            else
            {
                // 保存しない選択。UI も初期値へ戻す。
                selectedPreference = _initialJvLinkBitnessPreference;
                SelectedJvLinkBitnessPreferenceIndex = (int)selectedPreference;
            }
        }

        // After a decline this writes the baseline back, so settings never hold the rejected
        // value.
        _settings.JvLink.BitnessPreference = selectedPreference;
    }

    /// <summary>保留していた再起動を実行する。設定は呼び出し前に保存済みであること。</summary>
    public bool TryRestartIfRequired()
    {
        // With nothing pending there is no restart and the result is false.
        if (!RestartRequired && !RuntimeRestartRequested)
        {
            return false;
        }

        // True only when the restart service reports success; a missing service or a failed
        // restart both fall through to the warning.
        if (_restartService is not null && _restartService.Restart())
        {
            return true;
        }

        // When both restarts are pending, the JV-Link message is the one shown.
        _dialogService?.ShowWarning(
            RestartRequired
                ? "使用する JV-Link の変更は保存しましたが、自動再起動に失敗しました。" +
                Environment.NewLine + Environment.NewLine +
                "お手数ですが手動でアプリを再起動してください。"
                : "学習ランタイムの変更を反映するには再起動が必要ですが、自動再起動に失敗しました。" +
                Environment.NewLine + Environment.NewLine +
                "お手数ですが手動でアプリを再起動してください。",
            "再起動が必要");
        return false;
    }

    /// <summary>
    /// Once set, later plugin restart requests are only recorded instead of triggering a save.
    /// </summary>
    public void OnWindowClosed()
    {
        _windowClosed = true;
    }

    /// <summary>
    /// Re-entrant calls can arrive while the download confirmation below is open: an earlier
    /// success returns Close at once, and a nested call during the confirmation returns Stay.
    /// </summary>
    public SettingsWindowCloseDecision ConfirmClose()
    {
        if (_closeConfirmed)
        {
            return SettingsWindowCloseDecision.Close;
        }

        if (_confirmingClose)
        {
            return SettingsWindowCloseDecision.Stay;
        }

        _confirmingClose = true;
        bool canClose;
        // The finally clears the guard even if the confirmation throws, so later close attempts do
        // not keep returning Stay.
        try
        {
            // With no GPU plugin view-model, canClose defaults to true.
            canClose = GpuPluginManagement?.ConfirmCloseWhileDownloading() ?? true;
        }
        finally
        {
            _confirmingClose = false;
        }

        // A restart accepted by RequestRuntimeRestart during the confirmation wins over canClose,
        // so the window closes with DialogResult true.
        if (_acceptedWhileConfirmingClose)
        {
            _closeConfirmed = true;
            return SettingsWindowCloseDecision.CloseAsAccepted;
        }

        if (!canClose)
        {
            return SettingsWindowCloseDecision.Stay;
        }

        _closeConfirmed = true;
        return SettingsWindowCloseDecision.Close;
    }

    public void OnDialogFinished()
    {
        _dialogFinished = true;
        // The cast builds a delegate equal to the one assigned in the constructor, so HostRestart
        // is cleared only if it still points here.
        if (GpuPluginManagement != null && GpuPluginManagement.HostRestart == (Func<bool>)RequestRuntimeRestart)
        {
            GpuPluginManagement.HostRestart = null;
        }
    }

    private bool RequestRuntimeRestart()
    {
        // Checks run in this order: after the dialog finished every request is refused; after the
        // window closed it is only recorded; during ConfirmClose it is recorded and marks the
        // close as accepted; otherwise it triggers the save path.
        if (_dialogFinished)
        {
            return false;
        }

        if (_windowClosed)
        {
            RuntimeRestartRequested = true;
            return true;
        }

        if (_confirmingClose)
        {
            RuntimeRestartRequested = true;
            _acceptedWhileConfirmingClose = true;
            return true;
        }

        // Copied to a local so the null check and the call see the same handlers; with no
        // subscriber the request is refused and nothing is recorded.
        Action? saveRequested = SaveRequested;
        if (saveRequested is null)
        {
            return false;
        }

        // Set before raising the event so a handler that applies settings already sees the pending
        // runtime restart, as in the JV-Link prompt text.
        RuntimeRestartRequested = true;
        saveRequested();
        return true;
    }

    // PreferX64 のときだけ X64 優先とみなす。
    private static bool IsEffectivelyX64First(JvLinkBitnessPreference preference) =>
        preference == JvLinkBitnessPreference.PreferX64;

    /// <summary>
    /// 保存失敗・再起動失敗時に UI と保留再起動要求を保存前へ戻す。
    /// </summary>
    public void RevertJvLinkBitnessAfterSaveFailure()
    {
        // Restores the index, the stored preference and RestartRequired; RuntimeRestartRequested
        // is left as it was.
        SelectedJvLinkBitnessPreferenceIndex = (int)_initialJvLinkBitnessPreference;
        _settings.JvLink.BitnessPreference = _initialJvLinkBitnessPreference;
        RestartRequired = false;
    }

    /// <summary>設定をユーザー設定ファイルへ保存する。</summary>
    public void SaveToFile(string filePath)
    {
        _settings.SaveUserSettingsToFile(filePath);
    }

    [RelayCommand]
    private void Save()
    {
        // The commands only raise events; the view owns the window and performs the actual save
        // and close.
        SaveRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        CancelRequested?.Invoke();
    }

    // 設定画面から JV-Link の設定ダイアログを開く。
    [RelayCommand(CanExecute = nameof(CanOpenJvLinkSettings))]
    private async Task OpenJvLinkSettingsAsync()
    {
        if (_jvLinkSettings is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, normally the UI thread.
        await _jvLinkSettings.OpenAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Fixed for the view-model's lifetime because the launcher field is readonly.
    /// </summary>
    private bool CanOpenJvLinkSettings() => _jvLinkSettings is not null;
}
