/*
 * Hosts the help viewer: a table-of-contents list and a WebView2 that shows HTML which
 * HelpContentController builds from the Markdown files in the Help folder under the app directory.
 * WebView2 is set up once, on Loaded. After that, selecting a topic loads it through the
 * controller, and the controller's ContentReady event pushes re-rendered HTML. Only one
 * NavigateToString runs at a time: the newest extra request waits in _queuedHtml until
 * NavigationCompleted arrives for the tracked navigation id. Navigations and new-window requests
 * are checked by HelpNavigationPolicy, and external links are opened in the browser through the
 * dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Nordatra.WpfFoundation.Help;
using Nordatra.WpfFoundation.Services;
using Nordatra.Diagnostics;
using Serilog;

namespace GalreMex.Views.Help;

public partial class HelpWindow : Wpf.Ui.Controls.FluentWindow, IDisposable
{
    private readonly IThemeService? _themeService;
    private readonly HelpContentController _controller;
    private readonly string _helpDocsPath;
    private readonly HelpNavigationPolicy _navigationPolicy = new();
    /// <summary>
    /// True while a NavigateToString is in flight. It is cleared by the matching
    /// NavigationCompleted, or when NavigateToString throws.
    /// </summary>
    private bool _htmlNavigationPending;
    /// <summary>
    /// Id of the last navigation that OnNavigationStarting allowed. OnNavigationCompleted ignores
    /// completions with any other id.
    /// </summary>
    private ulong? _htmlNavigationId;
    private readonly BrowserLinkLauncher _browserLinks;
    /// <summary>
    /// Newest HTML requested while a navigation was pending. Each new request overwrites it, so at
    /// most one page waits.
    /// </summary>
    private string? _queuedHtml;
    /// <summary>
    /// Becomes true only after WebView2 is ready and its handlers are attached. Topic selections
    /// and ContentReady are ignored until then.
    /// </summary>
    private bool _isWebViewInitialized;
    private bool _disposed;
    /// <summary>
    /// Tag of the first item to select. SelectInitialTopic may change it before load.
    /// </summary>
    private string _initialTopicTag = "index";

    public HelpWindow(IThemeService? themeService = null, BrowserLinkLauncher? browserLinks = null)
    {
        InitializeComponent();
        _browserLinks = browserLinks ?? BrowserLinkLauncher.Default;
        _themeService = themeService;

        // ドキュメントディレクトリ（実行ファイルと同じ場所の Help フォルダ）
        _helpDocsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help");

        // 目次タグとファイル名のマッピング
        var tagToFilename = new System.Collections.Generic.Dictionary<string, string>
        {
            { "index", "index.md" },
            { "plans", "plans.md" },
            { "setup", "setup.md" },
            { "data-browser", "data-browser.md" },
            { "features", "features.md" },
            { "training-data", "training-data.md" },
            { "training", "training.md" },
            { "backtest", "backtest.md" },
            { "win5-backtest", "win5-backtest.md" },
            { "prediction", "prediction.md" },
            { "win5", "win5.md" },
            { "voting", "voting.md" },
            { "ipat", "ipat.md" },
            { "faq", "faq.md" },
            { "troubleshooting", "troubleshooting.md" },
        };

        // 読み込み・描画（ファイル読み込み、HTML 生成、テーマ解決）はコントローラーが担い、
        // ContentReady を受けて本ウィンドウが画面へ表示する。
        _controller = new HelpContentController(
            _helpDocsPath, tagToFilename, AikeibaHelpPalette.Instance, _themeService);
        _controller.ContentReady += OnContentReady;
        // Sets the background from the controller's current theme before WebView2 exists, so the
        // empty control already uses that color.
        HelpWebView.DefaultBackgroundColor = HelpWebViewTheme.ResolveWebViewBackground(_controller.CurrentTheme);

        Loaded += HelpWindow_Loaded;
        // Closing runs Dispose, which detaches the handlers and disposes the controller and the
        // WebView2.
        Closed += (_, _) => Dispose();
    }

    /// <summary>
    /// Awaits WebView2 creation, then attaches the navigation handlers, maps the image folder and
    /// selects the initial topic. Setting SelectedItem raises TocListBox_SelectionChanged, which
    /// loads the first page, so _isWebViewInitialized must already be true at that point.
    /// </summary>
    private async void HelpWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_disposed || _isWebViewInitialized)
        {
            return;
        }

        // ウィンドウが二重に Loaded で発火することを防ぐ
        Loaded -= HelpWindow_Loaded;

        string? mappedFolder = null;
        try
        {
            // WebView2 の初期化
            HelpWebView.DefaultBackgroundColor = HelpWebViewTheme.ResolveWebViewBackground(_controller.CurrentTheme);
            await HelpWebView.EnsureCoreWebView2Async();

            // The window may have been closed during the await. In that case it stops before
            // touching the disposed control.
            if (_disposed)
            {
                return;
            }

            // 想定外の遷移を止める
            HelpWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            HelpWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            HelpWebView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;

            // 記事中の画像を表示するため、画像フォルダを仮想ホストへ割り当てる
            mappedFolder = HelpImageHosting.ResolveMappedFolder(_helpDocsPath);
            // When the folder is missing, no host mapping is made and the help text is still
            // shown.
            if (Directory.Exists(mappedFolder))
            {
                // DenyCors lets pages load files from the mapped folder but refuses cross-origin
                // requests that are subject to CORS.
                HelpWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "help.nornenor.invalid", mappedFolder, CoreWebView2HostResourceAccessKind.DenyCors);
            }

            _isWebViewInitialized = true;
            HelpWebView.DefaultBackgroundColor = HelpWebViewTheme.ResolveWebViewBackground(_controller.CurrentTheme);

            // 初期選択
            var initialItem = TocListBox.Items.OfType<ListBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, _initialTopicTag, StringComparison.Ordinal));
            // Falls back to the first item when no item's tag matches. For example, an unknown tag
            // passed to SelectInitialTopic lands on the first item.
            TocListBox.SelectedItem = initialItem ?? TocListBox.Items[0];
        }
        catch (Exception ex)
        {
            // Failures that arrive after disposal are dropped without logging or a message.
            if (_disposed)
            {
                return;
            }

            // File paths are masked before logging. mappedFolder is still null if the failure
            // happened before it was resolved.
            Log.Error(ex, "WebView2の初期化に失敗しました: HelpDocsPath={HelpDocsPath}, HelpImagesPath={HelpImagesPath}, ConfiguredUserDataFolder={ConfiguredUserDataFolder}, AppBaseDirectory={AppBaseDirectory}",
                SentryPiiMasker.MaskFilePath(_helpDocsPath),
                SentryPiiMasker.MaskFilePath(mappedFolder ?? "(not resolved)"),
                SentryPiiMasker.MaskFilePath(HelpWebView.CreationProperties?.UserDataFolder ?? "(default)"),
                SentryPiiMasker.MaskFilePath(AppDomain.CurrentDomain.BaseDirectory));

            DialogService.ShowMessage(
                this,
                $"ヘルプの表示に失敗しました。\n\nWebView2ランタイムがインストールされていない可能性があります。\n\n詳細: {ex.Message}",
                "エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 初回表示項目をウィンドウ表示前に指定する。
    /// </summary>
    /// <param name="topicTag">初期表示する目次のタグ</param>
    public void SelectInitialTopic(string topicTag)
    {
        // Allowed only before Loaded, because the initial item is chosen once, in
        // HelpWindow_Loaded.
        if (IsLoaded)
        {
            throw new InvalidOperationException("ヘルプ表示後に初期トピックは変更できません。");
        }

        // A null, empty or blank tag falls back to index.
        _initialTopicTag = string.IsNullOrWhiteSpace(topicTag) ? "index" : topicTag;
    }

    /// <summary>
    /// WebView2初期化に失敗してメインウィンドウがなくても、保存済みテーマをヘルプに反映する。
    /// </summary>
    public void ApplySavedThemeForStartupFailure()
    {
        if (IsLoaded)
        {
            throw new InvalidOperationException("ヘルプ表示後に起動時テーマは初期化できません。");
        }

        if (_themeService is null)
        {
            throw new InvalidOperationException("起動時テーマの初期化に必要なサービスがありません。");
        }

        // Initializes the theme service against this window, then re-reads the WebView2 background
        // from the controller's current theme.
        _themeService.Initialize(this);
        HelpWebView.DefaultBackgroundColor = HelpWebViewTheme.ResolveWebViewBackground(_controller.CurrentTheme);
    }

    private void TocListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections made before WebView2 is ready are ignored. HelpWindow_Loaded sets the initial
        // selection once it is ready.
        if (!_isWebViewInitialized)
        {
            return;
        }

        if (TocListBox.SelectedItem is ListBoxItem selectedItem &&
            selectedItem.Tag is string tag)
        {
            var html = _controller.LoadTopic(tag);
            // A null result leaves the current page on screen.
            if (html != null)
            {
                NavigateHtml(html);
            }
        }
    }

    private void OnContentReady(object? sender, string html)
    {
        // Re-rendered HTML that arrives before initialization is dropped. The first page comes
        // from the initial selection instead.
        if (!_isWebViewInitialized)
        {
            return;
        }

        HelpWebView.DefaultBackgroundColor = HelpWebViewTheme.ResolveWebViewBackground(_controller.CurrentTheme);
        NavigateHtml(html);
    }

    /// <summary>
    /// HTML を表示する。表示中の再描画要求は最新の 1 件だけを保留する。
    /// </summary>
    private void NavigateHtml(string html)
    {
        if (_disposed)
        {
            return;
        }

        // Example: requests A, B and C arrive together. A navigates, B is queued and then replaced
        // by C, and C is shown once A completes.
        if (_htmlNavigationPending)
        {
            // 直前の再描画が表示されるまでは、最新の表示要求をこの1件に置き換える
            _queuedHtml = html;
            return;
        }

        _htmlNavigationPending = true;
        // The HTML is registered with the policy before NavigateToString, so the policy can judge
        // this navigation when NavigationStarting fires.
        _navigationPolicy.ExpectHtmlNavigation(html);
        try
        {
            HelpWebView.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // 以後の項目切り替えがヘルプ窓を操作不能にしないよう、
            // 失敗した再描画を保留 HTML ごと破棄して表示要求を受け付け直す
            _htmlNavigationPending = false;
            _htmlNavigationId = null;
            _navigationPolicy.CancelHtmlNavigation();
            Log.Warning(ex, "ヘルプの内容を表示できませんでした");
            // The warning is posted through the dispatcher instead of being shown inside this
            // call.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_disposed)
                {
                    new DialogService().WithOwner(this).ShowWarning(
                        "ヘルプの内容を表示できませんでした。別の項目を選び直してください。",
                        title: "ヘルプの表示");
                }
            }));
        }
    }

    /// <summary>
    /// 想定したローカル HTML 以外への遷移を止める。
    /// 外部リンクはブラウザーで開く。
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var action = _navigationPolicy.Decide(e.Uri, e.IsUserInitiated);
        // Every action other than Allow cancels the navigation, including OpenExternal, which is
        // opened in the browser instead. After disposal, every navigation is cancelled.
        e.Cancel = _disposed || action != HelpNavigationAction.Allow;

        if (!e.Cancel)
        {
            // Only an allowed navigation becomes the id that OnNavigationCompleted waits for.
            _htmlNavigationId = e.NavigationId;
        }

        if (!_disposed && action == HelpNavigationAction.OpenExternal)
        {
            OpenExternalLink(e.Uri);
        }
    }

    /// <summary>
    /// 埋め込み更新が意図した HTML の表示だけを終えたとき、保留した再描画を 1 件だけ表示する。
    /// 失敗・中断時もキューを進め、後続ヘルプ要求を止めない。
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_disposed || e.NavigationId != _htmlNavigationId)
        {
            return;
        }

        // IsSuccess is not checked, so a failed or aborted navigation also releases the queue.
        _htmlNavigationId = null;
        _htmlNavigationPending = false;
        var queuedHtml = _queuedHtml;
        _queuedHtml = null;
        if (queuedHtml is not null)
        {
            // The queue holds at most one entry and was cleared just before this call, so this
            // re-entry cannot loop.
            NavigateHtml(queuedHtml);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is always set, so WebView2 opens no window of its own. Only user-initiated
        // requests that the policy marks external are opened in the browser.
        e.Handled = true;
        if (!_disposed && e.IsUserInitiated &&
            _navigationPolicy.Decide(e.Uri, true) == HelpNavigationAction.OpenExternal)
        {
            OpenExternalLink(e.Uri);
        }
    }

    private void OpenExternalLink(string url)
    {
        // WebView2 のイベント内から直接ダイアログを開かず、ディスパッチャー経由で非同期に開く。
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (!_disposed)
            {
                _browserLinks.OpenAndNotify(url, new DialogService().WithOwner(this));
            }
        }));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Returns at once on repeated calls. _disposed is set first so that dispatcher callbacks and
    /// WebView2 events arriving later do nothing. Handlers are then detached before the controller
    /// and the WebView2 are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _isWebViewInitialized = false;
        _queuedHtml = null;

        Loaded -= HelpWindow_Loaded;
        if (HelpWebView.CoreWebView2 is { } webView)
        {
            webView.NavigationStarting -= OnNavigationStarting;
            webView.NavigationCompleted -= OnNavigationCompleted;
            webView.NewWindowRequested -= OnNewWindowRequested;
        }

        _controller.ContentReady -= OnContentReady;
        _controller.Dispose();

        HelpWebView.Dispose();
    }
}
