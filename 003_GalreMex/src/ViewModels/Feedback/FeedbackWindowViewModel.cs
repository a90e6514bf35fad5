/*
 * Backs the feedback dialog. It holds the category, body, optional name and contact, sends them
 * through the injected feedback service, and reports the outcome to the window through events
 * instead of showing any UI itself. Opening the log folder or the support page reports its
 * failures through MessageRequested. IsSending is set for the length of a send and feeds CanSend.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure;
using Nordatra.Diagnostics;
using Nordatra.WpfFoundation.Services;
using Serilog;

namespace GalreMex.ViewModels.Feedback;

/// <summary>
/// フィードバック送信ダイアログの ViewModel。サポートページへの導線、
/// カテゴリ・本文の入力状態、送信コマンド、バージョン表示を持つ。
/// 送信成功/失敗とメッセージ表示は event で通知する。
/// </summary>
public partial class FeedbackWindowViewModel : ObservableObject
{
    private readonly IFeedbackService _feedbackService;
    private readonly IAppContext _appContext;
    private readonly Action<string> _openFolder;
    private readonly string _webBaseUrl;
    private readonly BrowserLinkLauncher _browserLinks;

    /// <summary>ログ送信依頼時に画面へ表示する案内文。</summary>
    public const string LogSubmissionGuidance =
        "この画面からはファイルを送れません。ログを送るときは、問題が起きた日のログファイル"
        + "（枝番の付いたものも含めてすべて）を、サポートページに記載のメールアドレス宛てに添付してお送りください。";

    /// <summary>
    /// バージョン表示文字列(表示名とバージョン)。
    /// </summary>
    public string VersionText { get; }

    /// <summary>
    /// Only feedbackService and appContext are required. A null folder opener or link launcher
    /// falls back to shell opening or the default launcher, and missing settings or a missing
    /// License section leave the base URL empty.
    /// </summary>
    public FeedbackWindowViewModel(
        IFeedbackService feedbackService,
        IAppContext appContext,
        Action<string>? openFolder = null,
        AppSettings? appSettings = null,
        BrowserLinkLauncher? browserLinks = null)
    {
        _feedbackService = feedbackService ?? throw new ArgumentNullException(nameof(feedbackService));
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        _openFolder = openFolder ?? OpenInExplorer;
        _webBaseUrl = appSettings?.License?.WebBaseUrl ?? string.Empty;
        _browserLinks = browserLinks ?? BrowserLinkLauncher.Default;
        VersionText = $"{_appContext.DisplayName} {_appContext.Version}";
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        // Any exception from the folder opener, whether injected or default, is caught and the
        // path is shown so the user can navigate there by hand.
        var logDir = SerilogConfigurator.DefaultLogDirectory;
        try
        {
            _openFolder(logDir);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[FeedbackWindowViewModel] ログフォルダを開けませんでした");
            MessageRequested?.Invoke(
                "ログのフォルダを開けませんでした。エクスプローラーで次のフォルダを開いてください。\n\n" + logDir);
        }
    }

    private static void OpenInExplorer(string directory)
    {
        // Creating the directory first gives the shell an existing folder to open even when no log
        // has been written yet.
        Directory.CreateDirectory(directory);
        // UseShellExecute lets the shell open a folder path. The returned process handle may be
        // null and is disposed at once, since nothing waits on it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(directory)
        {
            UseShellExecute = true
        })?.Dispose();
    }

    /// <summary>
    /// The enabled state uses the same URL-building check as the action, so the button and the
    /// command agree.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSupportPage))]
    private void OpenSupportPage()
    {
        if (!UrlHelper.TryBuildSupportUrl(_webBaseUrl, out var url))
        {
            return;
        }
        // A non-null result means the browser could not be opened, and the text is passed on for
        // display.
        var failureMessage = _browserLinks.Open(url, "ページをご確認ください。");
        if (failureMessage is not null)
        {
            MessageRequested?.Invoke(failureMessage);
        }
    }

    private bool CanOpenSupportPage()
        => UrlHelper.TryBuildSupportUrl(_webBaseUrl, out _);

    /// <summary>送信成功/失敗を Window へ通知する要求。</summary>
    public event Action? SendSucceeded;
    /// <summary>
    /// Carries the text that tells the user why the send failed.
    /// </summary>
    public event Action<string>? SendFailed;

    /// <summary>サポートページを開けなかったなどの補助メッセージを画面へ表示する要求。</summary>
    public event Action<string>? MessageRequested;

    /// <summary>選択可能なフィードバックのカテゴリ。</summary>
    public ObservableCollection<string> Categories { get; } = new()
    {
        "機能要望",
        "不具合報告",
        "その他"
    };

    [ObservableProperty]
    private string _selectedCategory = "機能要望";

    [ObservableProperty]
    private string _content = "";

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _contact = "";

    [ObservableProperty]
    private bool _isSending;

    /// <summary>
    /// 本文が空でなく、送信中でないときのみ送信可能。
    /// </summary>
    public bool CanSend => !string.IsNullOrWhiteSpace(Content) && !IsSending;

    /// <summary>
    /// CanSend is computed, so changes to either of its inputs must raise its notification by hand.
    /// </summary>
    partial void OnContentChanged(string value) => OnPropertyChanged(nameof(CanSend));

    partial void OnIsSendingChanged(bool value) => OnPropertyChanged(nameof(CanSend));

    [RelayCommand]
    private async Task SendAsync()
    {
        // The command is declared without CanExecute, so whitespace-only content is also rejected
        // here.
        if (string.IsNullOrWhiteSpace(Content))
        {
            SendFailed?.Invoke("内容を入力してください。");
            return;
        }

        IsSending = true;
        try
        {
            Log.Information("Sending feedback: Category={Category}", SelectedCategory);
            // A blank name or contact becomes null, so the service receives an absent value rather
            // than whitespace.
            var success = await _feedbackService.SendFeedbackAsync(
                SelectedCategory,
                Content,
                string.IsNullOrWhiteSpace(Name) ? null : Name,
                string.IsNullOrWhiteSpace(Contact) ? null : Contact);

            // A false result is an expected failure. Thrown exceptions go to the catch block
            // instead, which appends the exception message.
            if (success)
            {
                Log.Information("Feedback sent successfully");
                SendSucceeded?.Invoke();
            }
            else
            {
                Log.Warning("Feedback send failed");
                SendFailed?.Invoke("送信に失敗しました。\nネットワーク接続を確認して、再度お試しください。");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error while sending feedback");
            SendFailed?.Invoke($"送信中にエラーが発生しました。\n{ex.Message}");
        }
        finally
        {
            // Resetting in finally re-enables sending after success, failure or an exception
            // alike.
            IsSending = false;
        }
    }
}
