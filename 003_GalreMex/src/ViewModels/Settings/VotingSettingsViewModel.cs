/*
 * View model for the voting settings screen. The constructor copies the stored path, mode and
 * limits into observable properties. SetupIpatGo copies an executable into a dedicated folder and
 * points the path at the copy. Installation state is recomputed through the detector after
 * construction and after each setup that reaches the target folder. ApplyToSettings writes the
 * edits back, with each unlimited flag turning its limit into null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Voting;
using Nordatra.Ipat;
using Serilog;

namespace GalreMex.ViewModels.Settings;

/// <summary>
/// 設定画面「投票設定」のViewModel。
/// ViewModelはUIフレームワーク非依存の純粋クラスとして<see cref="ObservableObject"/>のみ継承する。
/// </summary>
public sealed partial class VotingSettingsViewModel : ObservableObject
{
    public const string DefaultSuggestedSourceExePath = @"C:\umagen\ipatgo\ipatgo.exe";
    private readonly VotingSettings _settings;
    /// <summary>
    /// Maps a configured path to an installation result, read only by RefreshInstallationState.
    /// </summary>
    private readonly Func<string, IpatGoInstallationResult> _installationDetector;
    private readonly Func<string?> _suggestedSourceExePathProvider;

    public VotingSettingsViewModel(
        VotingSettings settings,
        Func<string, IpatGoInstallationResult>? installationDetector = null,
        Func<string?>? suggestedSourceExePathProvider = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Tests can inject a detector. The default checks the configured path using the GalreMex
        // folder name.
        _installationDetector = installationDetector ?? (path => IpatGoInstallation.Detect(path, "GalreMex"));
        _suggestedSourceExePathProvider = suggestedSourceExePathProvider ?? DefaultSuggestedSourceExePathProvider;
        // Captured once, so later changes to settings.Mode are not reflected.
        CurrentMode = settings.Mode;
        // Backing fields are set directly, so no change notifications or limit normalization run
        // here. A stored limit of 150 stays 150 until the user edits it.
        _ipatGoPath = settings.IpatGoPath;
        // With no stored limits, all three stay unlimited and keep their field defaults.
        if (settings.Limits != null)
        {
            _isMaxPerTicketUnlimited = settings.Limits.MaxPerTicket == null;
            _isMaxPerRaceUnlimited = settings.Limits.MaxPerRace == null;
            _isMaxPerDayUnlimited = settings.Limits.MaxPerDay == null;
            // A null limit keeps the default amount, which becomes the starting value if the user
            // clears the unlimited flag.
            _maxPerTicket = settings.Limits.MaxPerTicket ?? _maxPerTicket;
            _maxPerRace = settings.Limits.MaxPerRace ?? _maxPerRace;
            _maxPerDay = settings.Limits.MaxPerDay ?? _maxPerDay;
        }
        // Must follow the path assignment above, because the detector reads IpatGoPath.
        RefreshInstallationState();
    }

    /// <summary>現在の投票モードを表示用文字列へマッピングする。</summary>
    public string CurrentModeDisplay => CurrentMode switch
    {
        VotingMode.SemiAuto => "半自動",
        VotingMode.FullAuto => "全自動",
        _ => "無効",
    };

    /// <summary>ビューを開いた時点の投票モード。</summary>
    public VotingMode CurrentMode { get; }

    /// <summary>
    /// コピー元ipatgo.exeのデフォルト候補（無ければnull）。
    /// </summary>
    public string? SuggestedSourceExePath => _suggestedSourceExePathProvider();

    private void RefreshInstallationState()
    {
        var installation = _installationDetector(IpatGoPath);
        IsInstalled = installation.IsInstalled;
        ResolvedExecutablePath = installation.ResolvedExecutablePath;
    }

    /// <summary>UIの入力値を<see cref="VotingSettings"/>へ反映する。</summary>
    public void ApplyToSettings()
    {
        // The path is stored before Validate runs. If Validate throws, the new path stays and the
        // previous Limits are kept.
        _settings.IpatGoPath = IpatGoPath;
        var limits = new VotingLimitSettings
        {
            MaxPerTicket = IsMaxPerTicketUnlimited ? null : MaxPerTicket,
            MaxPerRace = IsMaxPerRaceUnlimited ? null : MaxPerRace,
            MaxPerDay = IsMaxPerDayUnlimited ? null : MaxPerDay,
        };
        limits.Validate();
        _settings.Limits = limits;
    }

    /// <summary>
    /// 指定されたipatgo.exeを専用フォルダへコピーし、IpatGoPathへ設定する。
    /// </summary>
    public void SetupIpatGo(string sourceExePath, string? destinationDirectory = null)
    {
        // With no destination given, the default directory is derived from the GalreMex folder
        // name.
        var targetDirectory = destinationDirectory ?? IpatGoPaths.DefaultDirectory("GalreMex");
        try
        {
            // A missing source only sets a message and leaves IpatGoPath unchanged.
            if (!File.Exists(sourceExePath))
            {
                SetupMessage = "指定されたipatgo.exeが見つかりません。";
                return;
            }

            Directory.CreateDirectory(targetDirectory);
            var targetPath = Path.Combine(targetDirectory, "ipatgo.exe");
            // Full paths are compared ignoring case, so picking the already installed copy skips
            // copying a file onto itself.
            if (string.Equals(Path.GetFullPath(sourceExePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                IpatGoPath = targetPath;
                SetupMessage = "ipatgo.exe は既に専用フォルダに導入済みです。";
                RefreshInstallationState();
                return;
            }
            // Overwrites any existing executable in the target folder.
            File.Copy(sourceExePath, targetPath, true);
            // A readme.txt next to the source is copied as well. The directory name can be null or
            // empty, for example for a root path.
            var sourceDirectory = Path.GetDirectoryName(sourceExePath);
            if (!string.IsNullOrEmpty(sourceDirectory))
            {
                var sourceReadme = Path.Combine(sourceDirectory, "readme.txt");
                if (File.Exists(sourceReadme))
                {
                    File.Copy(sourceReadme, Path.Combine(targetDirectory, "readme.txt"), true);
                }
            }
            IpatGoPath = targetPath;
            SetupMessage = "ipatgo.exe を専用フォルダへコピーしました。";
            RefreshInstallationState();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ipatgo.exe のセットアップコピーに失敗しました");
            SetupMessage = "コピーに失敗しました: " + ex.Message;
        }
    }
    [ObservableProperty]
    private string _ipatGoPath;

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private string? _resolvedExecutablePath;

    [ObservableProperty]
    private string? _setupMessage;

    [ObservableProperty]
    private bool _isMaxPerTicketUnlimited = true;

    [ObservableProperty]
    private bool _isMaxPerRaceUnlimited = true;

    [ObservableProperty]
    private bool _isMaxPerDayUnlimited = true;

    [ObservableProperty]
    private int _maxPerTicket = 10000;

    [ObservableProperty]
    private int _maxPerRace = 50000;

    [ObservableProperty]
    private int _maxPerDay = 100000;

    /// <summary>
    /// Reassigning the normalized amount fires this hook again. The second pass finds the value
    /// already normalized and stops.
    /// </summary>
    partial void OnMaxPerTicketChanged(int value) => NormalizeLimitInput(value, v => MaxPerTicket = v);
    partial void OnMaxPerRaceChanged(int value) => NormalizeLimitInput(value, v => MaxPerRace = v);
    partial void OnMaxPerDayChanged(int value) => NormalizeLimitInput(value, v => MaxPerDay = v);

    /// <summary>
    /// 投票上限の金額を100円単位（最低100円）へ自動補正する。
    /// </summary>
    private static void NormalizeLimitInput(int value, Action<int> assign)
    {
        // Integer division truncates toward zero, then the result is floored at 100. For example,
        // 12345 becomes 12300, while 50 becomes 0 and then 100.
        var normalized = Math.Max(100, value / 100 * 100);
        if (normalized != value)
        {
            assign(normalized);
        }
    }

    /// <summary>
    /// Checked on every read of SuggestedSourceExePath, returning null when the file is absent.
    /// </summary>
    private static string? DefaultSuggestedSourceExePathProvider()
        => File.Exists(DefaultSuggestedSourceExePath) ? DefaultSuggestedSourceExePath : null;
}
