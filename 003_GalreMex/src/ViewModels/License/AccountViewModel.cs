/*
 * Backs an account screen: it reads an access token from the license service, fetches the account,
 * and maps the response into bindable plan, device-count, subscription and device-ID properties.
 * LoadAsync is the common reload step, and both RefreshAsync and RegisterDeviceAsync call it after
 * talking to the license service. They then fill ErrorMessage only if LoadAsync left it empty, so
 * a load error wins over later notices. ErrorMessage is the single message channel for loading,
 * registration and browser launching. IsBusy is raised by these operations and, with
 * HasRegisteredDevices, decides whether the checkout command can run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.Infrastructure;
using GalreMex.Services.License;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.ViewModels.License;

public partial class AccountViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// All three services are required; the constructor throws ArgumentNullException for any that
    /// is null.
    /// </summary>
    private readonly IAccountService _accountService;
    private readonly ILicenseService _licenseService;
    private readonly IDeviceIdProvider _deviceIdProvider;
    // Web サイトのベース URL。サポート/デバイス管理/マイページの導線に使用する。
    private readonly string _webBaseUrl;
    /// <summary>
    /// OpenBrowserLink shows a non-null return from Open as an error message and treats null as
    /// success.
    /// </summary>
    private readonly BrowserLinkLauncher _browserLinks;
    // ブラウザ起動失敗を ErrorMessage に出した瞬間の文字列。起動成功や再クリック時に、
    // 一時的な起動失敗だけを画面から消せるようにする（ドメイン判定由来の固定文字列には合わせない）。
    private string? _lastBrowserFailure;

    // チェックアウトページを開く前提として、最低 1 台の登録デバイスと非ビジー状態を必要とする。
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCheckoutPageCommand))]
    private bool _hasRegisteredDevices;

    [ObservableProperty]
    private int _maxDevices;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCheckoutPageCommand))]
    private bool _isBusy;

    /// <summary>
    /// Set to true whenever an account response is applied and never reset to false here, so it
    /// stays true after a later load fails.
    /// </summary>
    [ObservableProperty]
    private bool _hasDeviceManagement;

    /// <summary>
    /// Recomputed on every applied response by matching a freshly read device ID against the
    /// account's device list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentDeviceRegistrationText))]
    private bool _isCurrentDeviceRegistered;

    /// <summary>
    /// True only for a trialing subscription whose end date is three days away or less, including
    /// one already past.
    /// </summary>
    [ObservableProperty]
    private bool _isTrialEnding;

    /// <summary>
    /// Only the past_due status sets this; a canceled subscription is shown in red but leaves it
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _isPastDue;

    // デバイス ID を取得できなかったときの表示文言。
    private const string DeviceIdUnavailableText = "取得できませんでした";

    /// <summary>
    /// Shown for about two seconds after a successful copy. If it is clicked at 0 s and again at
    /// 1.5 s, the first click's delay hides it at 2 s.
    /// </summary>
    [ObservableProperty]
    private bool _showDeviceIdCopied;

    [RelayCommand(CanExecute = nameof(CanCopyDeviceId))]
    private async Task CopyDeviceIdAsync()
    {
        // The guard is repeated here because the command can be executed without first consulting
        // CanExecute.
        if (!CanCopyDeviceId())
        {
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard. A failure is
            // logged and the copied indicator is not shown.
            Clipboard.SetText(CurrentDeviceId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "デバイス ID をクリップボードへコピーできませんでした");
            return;
        }

        ShowDeviceIdCopied = true;
        await Task.Delay(2000);
        ShowDeviceIdCopied = false;
    }

    private bool CanCopyDeviceId() => !string.IsNullOrEmpty(CurrentDeviceId);

    /// <summary>
    /// The comparison is case-insensitive, so "Guest" also counts. Changes to Plan re-raise this
    /// property.
    /// </summary>
    public bool IsGuestPlan => string.Equals(Plan, "guest", StringComparison.OrdinalIgnoreCase);

    public string CurrentDeviceRegistrationText =>
        IsCurrentDeviceRegistered ? "このパソコンは登録済みです" : "このパソコンは未登録です";

    public string CurrentDeviceIdDisplay =>
        string.IsNullOrEmpty(CurrentDeviceId) ? DeviceIdUnavailableText : CurrentDeviceId;

    /// <summary>
    /// When set, replaces the UTC clock in ApplyAccountResponse for trial remaining-day, colour and
    /// plan-transition calculations, so a fixed time can be used.
    /// </summary>
    public DateTimeOffset? NowOverride { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGuestPlan))]
    private string _plan = string.Empty;

    [ObservableProperty]
    private string _deviceCountText = string.Empty;

    [ObservableProperty]
    private string _subscriptionStatusText = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Grey is the normal colour; "#D32F2F" red marks trials near their end, past_due and canceled
    /// subscriptions.
    /// </summary>
    [ObservableProperty]
    private string _subscriptionStatusForeground = "#666666";

    /// <summary>
    /// Written only in the constructor; a change re-evaluates CopyDeviceIdCommand and
    /// CurrentDeviceIdDisplay.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyDeviceIdCommand))]
    [NotifyPropertyChangedFor(nameof(CurrentDeviceIdDisplay))]
    private string _currentDeviceId = string.Empty;

    public AccountViewModel(
        IAccountService accountService,
        ILicenseService licenseService,
        IDeviceIdProvider deviceIdProvider,
        string webBaseUrl = "",
        BrowserLinkLauncher? browserLinks = null)
    {
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _deviceIdProvider = deviceIdProvider ?? throw new ArgumentNullException(nameof(deviceIdProvider));
        // A null base URL is stored as empty; the UrlHelper builders then decide whether any link
        // can be built.
        _webBaseUrl = webBaseUrl ?? string.Empty;
        _browserLinks = browserLinks ?? BrowserLinkLauncher.Default;

        try
        {
            // The ID is read once here, and a null result becomes empty, which disables copying
            // and shows the unavailable text.
            CurrentDeviceId = _deviceIdProvider.GetDeviceId() ?? string.Empty;
        }
        catch (Exception ex)
        {
            // 端末フィンガープリント取得の失敗でアカウント画面を落とさない (他のカードは出す)。
            Log.Warning(ex, "デバイス ID を取得できませんでした (アカウント画面の表示用)");
            CurrentDeviceId = string.Empty;
        }
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        // Clearing first means a reload replaces any earlier message, including one set before the
        // caller invoked it.
        ErrorMessage = string.Empty;

        try
        {
            var token = _licenseService.GetAccessToken();
            if (string.IsNullOrEmpty(token))
            {
                // Without a token no request is sent and the previously displayed account values
                // stay as they were.
                ErrorMessage = "ログインが必要です。";
                return;
            }

            var account = await _accountService.GetAccountAsync(token);
            ApplyAccountResponse(account);
        }
        catch (Exception ex)
        {
            // On failure ApplyAccountResponse is skipped, so the bound properties keep their last
            // values.
            ErrorMessage = "アカウント情報の取得に失敗しました。";
            Log.Warning(ex, "アカウント情報取得エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;

        try
        {
            LicenseRefreshOutcome outcome;
            try
            {
                // Only Refreshed counts as confirmed; any other outcome, including one from an
                // exception, can show the fallback message.
                outcome = await _licenseService.RefreshEntitlementsAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "エンタイトルメント再取得に失敗しました (アカウント画面の更新)");
                outcome = LicenseRefreshOutcome.Failed;
            }

            // A failed refresh is turned into Failed so the account card still reloads. The
            // outcome message appears only if LoadAsync left no error.
            await LoadAsync();
            ShowRefreshOutcomeIfNotConfirmed(
                outcome,
                "最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RegisterDeviceAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var token = _licenseService.GetAccessToken();
            if (string.IsNullOrEmpty(token))
            {
                ErrorMessage = "ログインが必要です。";
                return;
            }

            // The device ID and name are captured once so the retry after re-authentication sends
            // the same values.
            var deviceId = _deviceIdProvider.GetDeviceId();
            var deviceName = _deviceIdProvider.GetDeviceName();
            // 再認証時のアカウント入れ替わり検知用 (await 中に別アカウントへ切り替わったら結果を捨てる)。
            var accountAtStart = _licenseService.CurrentEmail;
            // The verifier is fetched for each request, so the retry after LoginAsync obtains it
            // again rather than reusing the first one.
            var result = await _accountService.RegisterDeviceAsync(
                token,
                deviceId,
                deviceName,
                _licenseService.GetDeviceRegistrationCodeVerifier());

            if (result.Status == DeviceRegistrationStatus.RecentDesktopAuthenticationRequired)
            {
                // 直近のデスクトップ認証が必要。再ログインして登録を 1 回だけやり直す。
                // 別アカウントで再認証された場合は登録しない
                // (誤ったアカウントの端末一覧に登録したまま成功扱いになるのを防ぐ)。
                ErrorMessage = "デバイス登録を続けるため、ブラウザでパスワードを再入力してください。";
                await _licenseService.LoginAsync();
                // Ordinal comparison of the email captured before the first request; a null email
                // is equal only to another null.
                if (!string.Equals(_licenseService.CurrentEmail, accountAtStart, StringComparison.Ordinal))
                {
                    ErrorMessage = "デバイス登録を続けるには、同じアカウントで再認証してください。";
                    Log.Information("デバイス登録の再認証で別アカウントが選択されたため、登録を中止しました。");
                    return;
                }

                // The token is read again because LoginAsync may have replaced it.
                token = _licenseService.GetAccessToken();
                if (string.IsNullOrEmpty(token))
                {
                    ErrorMessage = "再認証後のログイン情報を取得できませんでした。もう一度お試しください。";
                    return;
                }

                ErrorMessage = string.Empty;
                result = await _accountService.RegisterDeviceAsync(
                    token,
                    deviceId,
                    deviceName,
                    _licenseService.GetDeviceRegistrationCodeVerifier());
            }

            // await で制御が戻る頃にはログインアカウントが変わっていることがある。
            // 古いアカウントの端末一覧を表示しないよう、以降の結果処理は行わない。
            if (!string.Equals(_licenseService.CurrentEmail, accountAtStart, StringComparison.Ordinal))
            {
                Log.Information("デバイス登録の応答待ち中にログインアカウントが変わったため、結果を適用しません。");
                return;
            }

            // Still requiring authentication after the single retry ends the attempt; there is no
            // third request.
            if (result.Status == DeviceRegistrationStatus.RecentDesktopAuthenticationRequired)
            {
                ErrorMessage = "直近のデスクトップログインを確認できませんでした。もう一度お試しください。";
                return;
            }

            if (result.Status == DeviceRegistrationStatus.KeyMismatch)
            {
                // このパソコンの登録鍵が一致しない。マイページで登録を解除してから登録し直すよう案内する。
                ErrorMessage =
                    "このパソコンの登録鍵が見つかりません。マイページでこのパソコンの登録を解除してから、登録し直してください（登録し直しもデバイス登録の上限の対象です）。";
                return;
            }

            if (result.Status == DeviceRegistrationStatus.ProofRejected || result.Status == DeviceRegistrationStatus.ChallengeExpired)
            {
                ErrorMessage = "端末の確認に失敗しました。もう一度お試しください。";
                return;
            }

            if (result.Status == DeviceRegistrationStatus.RegistrationQuotaExceeded)
            {
                // デバイス登録の一定期間上限。回復予定 (available_at) を示して待つ案内にする。
                ErrorMessage = FormatRegistrationQuotaMessage(result.AvailableAt);
                return;
            }

            if (result.Status == DeviceRegistrationStatus.LimitExceeded)
            {
                ErrorMessage =
                    $"デバイス数の上限（{result.MaxDevices}台）に達しています。" +
                    "「Webでデバイスを管理」から、使わなくなったパソコンの登録を解除してください（デバイスの登録には一定期間の上限があります。解除したパソコンを登録し直す場合も同じ上限の対象です）。";
                return;
            }

            // Error statuses have already returned, so this runs only for responses that got past
            // them. The starting account is passed so the notice is tied to that account.
            if (result.TrialDeviceBlocked)
            {
                // 過去に無料トライアルで使用された端末。ライセンスサービスへ通知する。
                await _licenseService.NotifyTrialDeviceBlockedAsync(accountAtStart);
            }

            // 自端末が登録済みとサーバー応答で確定した場合 (AlreadyRegistered を含む) だけ、
            // ライセンスサービスへ登録済みを通知する。
            if (result.Status == DeviceRegistrationStatus.Registered ||
                result.Status == DeviceRegistrationStatus.AlreadyRegistered)
            {
                await _licenseService.NotifyLocalDeviceRegistrationAsync(isRegistered: true, accountAtStart);
            }

            // Only the outcome of the last refresh is used for the messages below.
            var outcome = await _licenseService.RefreshEntitlementsAsync();

            // A missing entitlement yields null, which does not count as unregistered.
            if (IsLocalDeviceUnregistered())
            {
                // サーバー側の反映が遅延する場合に備え、1 回だけ取得を再試行する。
                outcome = await _licenseService.RefreshEntitlementsAsync();
            }

            // LoadAsync clears ErrorMessage and may set its own, which then takes precedence over
            // every message below.
            await LoadAsync();

            // The trial-block notice outranks the unregistered and refresh notices. It adds the
            // network hint when the refresh did not return Refreshed.
            if (result.TrialDeviceBlocked)
            {
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = outcome == LicenseRefreshOutcome.Refreshed
                        ? "このパソコンは過去に無料トライアルで使用されているため、トライアル期間中はPro 限定の機能をご利用いただけません。トライアル期間が終わり通常の有料期間に移行すると、このパソコンでもPro 限定の機能をご利用いただけます。心当たりがない場合はサポートへお問い合わせください。"
                        : "このパソコンは過去に無料トライアルで使用されているため、トライアル期間中はPro 限定の機能をご利用いただけません。トライアル期間が終わり通常の有料期間に移行すると、このパソコンでもPro 限定の機能をご利用いただけます。心当たりがない場合はサポートへお問い合わせください。 最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。";
                }

                return;
            }

            if (IsLocalDeviceUnregistered())
            {
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = outcome == LicenseRefreshOutcome.Refreshed
                        ? "このパソコンの登録は完了しましたが、Pro 限定機能の解除をまだ確認できていません。しばらくしてから「プラン情報を更新」をお試しください。"
                        : "デバイスを登録しましたが、最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。";
                }

                return;
            }

            ShowRefreshOutcomeIfNotConfirmed(
                outcome,
                "デバイスを登録しましたが、最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。");
        }
        catch (Exception ex)
        {
            // Catches failures from any step, including LoginAsync and the license notifications.
            ErrorMessage = "デバイスの登録に失敗しました。";
            Log.Warning(ex, "デバイス登録エラー");
        }
        finally
        {
            IsBusy = false;
        }
    }

    // デバイス登録の一定期間上限の文言。サーバーの available_at を分単位へ切り上げ、ローカル時刻で示す。
    private static string FormatRegistrationQuotaMessage(DateTimeOffset? availableAt)
    {
        // For example, an available_at of 10:03:20 UTC rounds to 10:04 and is then shown in local
        // time as "M月d日 H:mm". A missing value falls back to the generic wording.
        var whenText = availableAt.HasValue
            ? $"{CeilingToMinute(availableAt.Value).LocalDateTime:M月d日 H:mm} 以降に"
            : "登録できる回数が回復してから";
        return "このアカウントでのデバイス登録が、一定期間の上限に達しています。" + whenText +
               "もう一度お試しください。解除したパソコンを登録し直す場合も同じ上限の対象です。";
    }

    private static DateTimeOffset CeilingToMinute(DateTimeOffset value)
    {
        // Sixty seconds at ten million ticks per second. A value 30 seconds past a minute gains 30
        // seconds, and an exact minute is returned unchanged with its offset kept.
        const long TicksPerMinute = 600_000_000L;
        var remainder = value.Ticks % TicksPerMinute;
        return remainder == 0 ? value : value.AddTicks(TicksPerMinute - remainder);
    }

    /// <summary>
    /// CanExecute depends only on the read-only base URL, so the command's enabled state is fixed
    /// for the view model's lifetime.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSupportPage))]
    private void OpenSupportPage()
    {
        if (!UrlHelper.TryBuildSupportUrl(_webBaseUrl, out var supportUrl))
        {
            return;
        }

        OpenBrowserLink(supportUrl);
    }

    private bool CanOpenSupportPage() => UrlHelper.TryBuildSupportUrl(_webBaseUrl, out _);

    /// <summary>
    /// This command has no CanExecute; when the URL cannot be built, clicking does nothing and
    /// shows no message.
    /// </summary>
    [RelayCommand]
    private void OpenDeviceManagementPage()
    {
        if (!UrlHelper.TryBuildDeviceManagementUrl(_webBaseUrl, out var url))
        {
            return;
        }

        OpenBrowserLink(url);
    }

    /// <summary>アカウント管理ページ (マイページ) をブラウザで開く。</summary>
    [RelayCommand]
    private void OpenAccountPage()
    {
        if (!UrlHelper.TryBuildMyPageUrl(_webBaseUrl, out var url))
        {
            return;
        }

        OpenBrowserLink(url);
    }

    /// <summary>
    /// Enabled only when not busy and at least one device is registered; both properties notify
    /// this command when they change.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenCheckoutPage))]
    private void OpenCheckoutPage()
    {
        // チェックアウトはマイページに案内する。
        OpenAccountPage();
    }

    private bool CanOpenCheckoutPage() => !IsBusy && HasRegisteredDevices;

    private void OpenBrowserLink(string url)
    {
        // On failure the message is shown and remembered. On success ErrorMessage is cleared only
        // if it still holds that remembered text, so a newer registration or load error survives.
        var message = _browserLinks.Open(url, "ページをご確認ください。");
        if (message is not null)
        {
            ErrorMessage = message;
        }
        else if (_lastBrowserFailure is not null && ErrorMessage == _lastBrowserFailure)
        {
            ErrorMessage = string.Empty;
        }
        _lastBrowserFailure = message;
    }

    private bool IsLocalDeviceUnregistered()
        => _licenseService.CurrentEntitlement?.DeviceStatus == "not_registered";

    /// <summary>
    /// Shows the message only when the refresh was not confirmed and nothing else is already
    /// displayed.
    /// </summary>
    private void ShowRefreshOutcomeIfNotConfirmed(LicenseRefreshOutcome outcome, string message)
    {
        if (outcome == LicenseRefreshOutcome.Refreshed)
        {
            return;
        }

        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            return;
        }

        ErrorMessage = message;
    }

    /// <summary>
    /// Only the first subscription is considered; an empty list shows "未契約" and resets every flag
    /// and the colour.
    /// </summary>
    private void ApplyAccountResponse(AccountResponse account)
    {
        Plan = account.Plan;
        MaxDevices = account.MaxDevices;
        HasDeviceManagement = true;
        HasRegisteredDevices = account.Devices.Count > 0;
        // The ID is re-read instead of using CurrentDeviceId; if this throws, LoadAsync's catch
        // reports a load failure.
        var currentDeviceId = _deviceIdProvider.GetDeviceId();
        IsCurrentDeviceRegistered = account.Devices.Any(d => d.DeviceId == currentDeviceId);

        // For example, 2 devices with a limit of 3 give "2/3 台".
        DeviceCountText = $"{account.Devices.Count}/{account.MaxDevices} 台";

        if (account.Subscriptions.Count > 0)
        {
            var sub = account.Subscriptions[0];
            var now = NowOverride ?? DateTimeOffset.UtcNow;
            SubscriptionStatusText = FormatSubscriptionStatus(sub, now);

            if (sub.Status == "trialing")
            {
                // TrialEnd falls back to CurrentPeriodEnd; with neither set, the trial is not
                // treated as ending.
                var end = sub.TrialEnd ?? sub.CurrentPeriodEnd;
                if (end is not null)
                {
                    // Fractional days are compared, so 2.5 days remaining is ending and red, while
                    // 3.2 is not.
                    var remaining = (end.Value - now).TotalDays;
                    IsTrialEnding = remaining <= 3;
                    SubscriptionStatusForeground = remaining <= 3 ? "#D32F2F" : "#666666";
                }
                else
                {
                    IsTrialEnding = false;
                    SubscriptionStatusForeground = "#666666";
                }

                IsPastDue = false;
            }
            else if (sub.Status == "past_due" || sub.Status == "canceled")
            {
                IsTrialEnding = false;
                IsPastDue = sub.Status == "past_due";
                SubscriptionStatusForeground = "#D32F2F";
            }
            else
            {
                IsTrialEnding = false;
                IsPastDue = false;
                SubscriptionStatusForeground = "#666666";
            }
        }
        else
        {
            SubscriptionStatusText = "未契約";
            IsTrialEnding = false;
            IsPastDue = false;
            SubscriptionStatusForeground = "#666666";
        }
    }

    private static string FormatSubscriptionStatus(SubscriptionInfo sub, DateTimeOffset now)
    {
        // Known statuses get Japanese labels; any other status string is shown as received.
        var statusLabel = sub.Status switch
        {
            "active" => "有効",
            "trialing" => "トライアル中",
            "past_due" => "支払い遅延",
            "canceled" => "キャンセル済み",
            _ => sub.Status
        };

        if (sub.Status == "trialing")
        {
            var end = sub.TrialEnd ?? sub.CurrentPeriodEnd;
            if (end is not null)
            {
                // Days round up and are clamped at zero: 2.1 days shows 3, while -0.5 and -1.5
                // both show 0.
                var remainingDays = Math.Max(0, (int)Math.Ceiling((end.Value - now).TotalDays));
                var dateStr = end.Value.LocalDateTime.ToString("yyyy/MM/dd");
                return $"{statusLabel}（残り{remainingDays}日 / {dateStr} まで）";
            }
        }

        // An active subscription whose trial ended at or before now is shown as moved to Pro, with
        // the period end date when one exists.
        if (sub.Status == "active" && sub.TrialEnd is not null && sub.TrialEnd.Value <= now)
        {
            var periodEnd = sub.CurrentPeriodEnd?.LocalDateTime.ToString("yyyy/MM/dd");
            return periodEnd is null ? "Pro プランに移行済み" : $"Pro プランに移行済み（{periodEnd} まで）";
        }

        if (sub.CurrentPeriodEnd is not null)
        {
            var dateStr = sub.CurrentPeriodEnd.Value.LocalDateTime.ToString("yyyy/MM/dd");
            return $"{statusLabel}（{dateStr} まで）";
        }

        // Reached, for example, by a trialing subscription with neither a trial end nor a period
        // end.
        return statusLabel;
    }

    /// <summary>
    /// Holds nothing to release; the method body is empty.
    /// </summary>
    public void Dispose()
    {
    }
}
