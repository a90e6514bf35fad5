/*
 * Builds the main window around one MainWindowViewModel. The constructor makes it the DataContext,
 * adds one tab per page, wrapping each page in a Frame without navigation UI and giving it the
 * same view model, and then hands the view model the dialog coordinator. On first load the window
 * subscribes to announcement-setting changes and fills the view model's announcement list. Each
 * fill fetches the announcements eligible for this app, version and licence plan, filters them
 * through the per-window session state, and wraps each one in a banner whose callbacks dismiss it
 * or open its link. A dismissal is recorded through the session state and then the user settings
 * file is saved.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using GalreMex.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.License;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Announcements;
using GalreMex.Views.Pages;
using Serilog;
using Wpf.Ui.Controls;

namespace GalreMex.Views;

/// <summary>
/// メインウィンドウ。各ジョブのページをタブに並べ、ステータスバー・ライセンスヘッダー・お知らせバーを表示する。
/// </summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>お知らせの対象アプリ ID（<see cref="AnnouncementClient"/> が受け付けるもの）。</summary>
    private const string AnnouncementAppId = "nordatra-ai-keiba";

    private readonly MainWindowViewModel _viewModel;
    private readonly AnnouncementClient _announcements;
    private readonly AppSettings _settings;
    private readonly IAppContext _appContext;
    private readonly ILicenseService? _license;
    private readonly AnnouncementSessionState _announcementSession = new();

    public MainWindow(
        MainWindowViewModel viewModel,
        IDialogCoordinator dialogCoordinator,
        AnnouncementClient announcements,
        AppSettings settings,
        IAppContext appContext,
        ILicenseService? license = null)
    {
        // Must come first because it creates PageTabs, which AddPage fills.
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _announcements = announcements;
        _settings = settings;
        _appContext = appContext;
        _license = license;
        DataContext = _viewModel;
        Loaded += OnLoaded;

        // Pages take the shared view model in their constructors, so they are created here.
        AddPage("データ同期", new DataSyncPage(viewModel));
        AddPage("データ閲覧", new DataBrowserPage(viewModel));
        AddPage("学習データ", new TrainingDataPage(viewModel));
        AddPage("特徴量", new FeatureListPage(viewModel));
        AddPage("学習", new TrainingPage(viewModel));
        AddPage("予測", new PredictionPage(viewModel));
        AddPage("バックテスト", new BacktestPage(viewModel));
        AddPage("IPAT", new IpatPage(viewModel));
        AddPage("自動投票", new AutoVotingPage(viewModel));
        AddPage("WIN5", new Win5Page(viewModel));
        AddPage("WIN5バックテスト", new Win5BacktestPage(viewModel));
        AddPage("セットアップ", new SetupMaintenancePage(viewModel));
        AddPage("ヘルプ", new HelpPage(viewModel));

        // Starts the tab initializations and hands the view models their dialogs.
        _viewModel.SetDialogCoordinator(dialogCoordinator);
    }

    /// <summary>起動時に一度、対象のお知らせを取得してお知らせバーに並べる。お知らせの設定が変わると並べ直す。</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Detaching makes this handler run only once, so the settings-change subscription is never
        // added twice even if Loaded fires again.
        Loaded -= OnLoaded;
        _settings.AnnouncementSettingsChanged += (_, _) => FillAnnouncements();
        FillAnnouncements();
    }

    /// <summary>
    /// Being async void, it catches and logs every exception itself. A failed fetch leaves the
    /// current banners in place, because Clear runs only after GetEligibleAsync returns.
    /// </summary>
    private async void FillAnnouncements()
    {
        try
        {
            // One timestamp serves both the eligibility query and the display filter, so both
            // judge the same instant.
            var now = DateTimeOffset.Now;
            // Without a licence service the program runs as a guest.
            var plan = _license?.CurrentEntitlement?.Plan ?? "guest";
            // The plan is also "guest" when a licence service exists but has no current
            // entitlement or no plan.
            var eligible = await _announcements.GetEligibleAsync(
                AnnouncementAppId, _viewModel.Version, plan, _settings.Announcements, now);
            _viewModel.Announcements.Clear();
            foreach (var announcement in eligible.Where(a => _announcementSession.ShouldDisplay(a, _settings.Announcements, now)))
            {
                // The first callback dismisses with neverShow false and the second with neverShow
                // true. The third opens the link's absolute URI through the shell, so the system's
                // default handler for that URI is used.
                _viewModel.Announcements.Add(new AnnouncementBannerViewModel(
                    announcement,
                    banner => DismissAnnouncement(banner, neverShow: false),
                    banner => DismissAnnouncement(banner, neverShow: true),
                    url => Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "お知らせを取得できませんでした");
        }
    }

    /// <summary>
    /// The banner is removed before the save, so a save that fails is only logged and the banner
    /// stays gone for this session.
    /// </summary>
    private void DismissAnnouncement(AnnouncementBannerViewModel banner, bool neverShow)
    {
        _announcementSession.RecordDismissal(banner.Announcement, _settings.Announcements, DateTimeOffset.Now, neverShow);
        _viewModel.Announcements.Remove(banner);
        try
        {
            _settings.SaveUserSettingsToFile(_appContext.UserSettingsFilePath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "お知らせの表示状態を保存できませんでした");
        }
    }

    /// <summary>
    /// Each page sits in its own Frame with the navigation bar hidden, under a tab headed by the
    /// given label.
    /// </summary>
    private void AddPage(string header, Page page) =>
        PageTabs.Items.Add(new TabItem
        {
            Header = header,
            Content = new Frame { Content = page, NavigationUIVisibility = NavigationUIVisibility.Hidden },
        });
}
