/*
 * Drives the license panel. It resolves an optional license service, dispatcher, window factory
 * and dialog service from the app context, then copies the service's login state and entitlement
 * into observable properties that the bound commands use in their can-execute checks. Login,
 * logout and refresh set IsBusy around awaited service calls and turn failures into status text,
 * while entitlement-change events are posted through the dispatcher before state is updated.
 * Startup restore races the service against a timeout; if the timeout wins, a background
 * continuation applies the result later unless the view model has been disposed. Every status
 * write goes through SetStatus, which cancels any pending auto-clear, so transient messages vanish
 * only if nothing replaced them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.License;
using GalreMex.Services.License.Models;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.ViewModels.License;

/// <summary>
/// ライセンスパネル用の ViewModel。ログイン / ログアウト /
/// エンタイトルメント再取得を WPF UI から操作する。
/// </summary>
public partial class LicenseViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Null when the provider has no license service; restore, login, logout and refresh return
    /// early on null, and IsAvailable is set from it.
    /// </summary>
    private readonly ILicenseService? _licenseService;
    /// <summary>
    /// Optional; when null, work that would be posted to the UI thread runs inline on the calling
    /// thread instead.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    /// <summary>
    /// Holds the EntitlementChanged subscription made in the constructor; released in Dispose.
    /// </summary>
    private readonly EventSubscriptionManager _subscriptions = new();
    /// <summary>
    /// Passed to the UrlHelper builders on every use; whenever a builder reports failure, the
    /// matching link command's CanExecute returns false and its body logs and returns.
    /// </summary>
    private readonly string? _webBaseUrl;
    /// <summary>
    /// Open returns null on success or a failure message otherwise, which OpenBrowserLink forwards
    /// to the warning dialog.
    /// </summary>
    private readonly BrowserLinkLauncher _browserLinks;
    private readonly IDialogService _linkDialogs;

    /// <summary>
    /// セッション復元処理（<see cref="TryRestoreSessionAsync"/>）が初期表示をブロックし続けないよう
    /// 設ける待ち時間の上限。既定は 30 秒で、テスト時にのみ差し替える。
    /// </summary>
    internal TimeSpan RestoreSessionTimeout { get; set; } = TimeSpan.FromSeconds(RestoreSessionTimeoutSeconds);

    /// <summary>
    /// タイムアウトで UI を解放した後も継続中のセッション復元の継続処理を保持するタスク参照。
    /// </summary>
    private Task _pendingRestoreContinuation = Task.CompletedTask;

    /// <summary>
    /// Default for RestoreSessionTimeout; tests can shorten it through that property's internal
    /// setter.
    /// </summary>
    const int RestoreSessionTimeoutSeconds = 30;

    /// <summary>
    /// How long a message from SetTransientStatus stays before ClearStatusAfterDelayAsync tries to
    /// remove it.
    /// </summary>
    private static readonly TimeSpan TransientStatusDuration = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Token source for the current login; replaced on each LoginAsync call and cancelled by
    /// CancelLogin.
    /// </summary>
    private CancellationTokenSource? _loginCts;
    /// <summary>
    /// Pending auto-clear for the current transient message; SetStatus cancels it so a newer
    /// message is not erased by an older timer.
    /// </summary>
    private CancellationTokenSource? _transientStatusCts;
    /// <summary>
    /// Latch so the device-not-registered request is raised once per run of such entitlements;
    /// reset as soon as an entitlement no longer calls for the prompt.
    /// </summary>
    private bool _deviceNotRegisteredWindowShown;
    /// <summary>
    /// Checked by the post-timeout restore continuation, both before and inside its dispatched
    /// callbacks, so no UI state is touched after Dispose; volatile since that continuation may run
    /// on another thread.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Set once in the constructor from whether a license service was resolved.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isAvailable;

    /// <summary>
    /// Copied from the service; each change re-evaluates the commands whose availability depends on
    /// login state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowAccountWindowCommand))]
    private bool _isLoggedIn;

    /// <summary>
    /// True during restore, login, logout and refresh; every command in this class includes !IsBusy
    /// in its CanExecute, so each change re-evaluates all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowAccountWindowCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartTrialCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenMyPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ManageSubscriptionCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSignupCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSupportCommand))]
    private bool _isBusy;

    /// <summary>
    /// Written through SetStatus, except for the transient auto-clear, which sets it to empty
    /// directly; empty means no status shown.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// True while the shown message came from SetErrorStatus.
    /// </summary>
    [ObservableProperty]
    private bool _isStatusError;

    /// <summary>
    /// Label from FormatPlanDisplayText; empty when logged out or when no entitlement is held.
    /// </summary>
    [ObservableProperty]
    private string _planDisplayText = string.Empty;

    /// <summary>
    /// Open state of the dropdown menu; commands that open a window or page close it.
    /// </summary>
    [ObservableProperty]
    private bool _isDropdownOpen;

    /// <summary>
    /// True only when logged in on the guest plan; enables StartTrialCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTrialCommand))]
    private bool _isTrialAvailable;

    /// <summary>
    /// True when logged in with any non-blank plan other than guest.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ManageSubscriptionCommand))]
    private bool _isSubscriptionManageAvailable;

    /// <summary>
    /// Email of the signed-in account, or empty when unknown or logged out.
    /// </summary>
    [ObservableProperty]
    private string _currentEmailDisplayText = string.Empty;

    /// <summary>
    /// ウィンドウ生成用のファクトリ（未登録時は null）。
    /// </summary>
    public IWindowFactory? WindowFactory { get; }

    /// <summary>
    /// Delegates with a null web base URL and the default browser launcher.
    /// </summary>
    public LicenseViewModel(
        IAppContext appContext)
        : this(appContext, null)
    {
    }

    public LicenseViewModel(
        IAppContext appContext,
        string? webBaseUrl,
        BrowserLinkLauncher? browserLinks = null)
    {
        // Only the context itself is required; each lookup below tolerates a null provider or an
        // unregistered service.
        ArgumentNullException.ThrowIfNull(appContext);

        _webBaseUrl = webBaseUrl;
        _browserLinks = browserLinks ?? BrowserLinkLauncher.Default;
        // Falls back to a new DialogService, so OpenBrowserLink has a dialog to show its warning
        // in even without registration.
        _linkDialogs = appContext.Services?.GetService(typeof(IDialogService)) as IDialogService
            ?? new DialogService();
        _licenseService = appContext.Services?.GetService(typeof(ILicenseService)) as ILicenseService;
        _dispatcher = appContext.Services?.GetService(typeof(IDispatcher)) as IDispatcher;
        WindowFactory = appContext.Services?.GetService(typeof(IWindowFactory)) as IWindowFactory;

        IsAvailable = _licenseService is not null;

        // Entitlement updates from the service reach this view model through OnEntitlementChanged.
        if (_licenseService is not null)
        {
            _subscriptions.Subscribe<ILicenseService, EntitlementResponse>(
                _licenseService,
                nameof(ILicenseService.EntitlementChanged),
                OnEntitlementChanged);
        }
    }

    /// <summary>
    /// エンタイトルメント変更イベントをフックして UI 状態を更新する。
    /// </summary>
    private void OnEntitlementChanged(object? sender, EntitlementResponse entitlement)
    {
        // With a dispatcher, both steps are posted to it; without one, they run synchronously on
        // the thread that raised the event.
        if (_dispatcher is not null)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // State is refreshed before the device check, so handlers of
                // ShowAccountWindowRequested see the updated properties.
                UpdateStateFromService();
                HandleEntitlementForDeviceRegistration(entitlement);
            });
        }
        else
        {
            UpdateStateFromService();
            HandleEntitlementForDeviceRegistration(entitlement);
        }
    }

    /// <summary>
    /// 端末未登録を示すエンタイトルメントを受けたとき、アカウント管理ウィンドウの表示を一度だけ要求する。
    /// </summary>
    private void HandleEntitlementForDeviceRegistration(EntitlementResponse entitlement)
    {
        // Example: two consecutive not_registered entitlements for a Pro plan raise the request
        // once; a registered entitlement in between resets the latch, so the next not_registered
        // raises it again.
        if (ShouldPromptDeviceRegistration(entitlement))
        {
            if (!_deviceNotRegisteredWindowShown)
            {
                _deviceNotRegisteredWindowShown = true;
                ShowAccountWindowRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        else
        {
            _deviceNotRegisteredWindowShown = false;
        }
    }

    /// <summary>
    /// エンタイトルメントが端末登録失敗を指しているときのみ true を返す。
    /// </summary>
    private static bool ShouldPromptDeviceRegistration(EntitlementResponse entitlement)
    {
        // Exact, case-sensitive match on the status string; any other value, including null, means
        // no prompt.
        if (entitlement.DeviceStatus != "not_registered")
        {
            return false;
        }
        // If IsProPlan accepts the plan, the prompt is shown; otherwise it is shown only if the
        // account has no registered devices at all.
        return RaceAccessPolicy.IsProPlan(entitlement.Plan) || !entitlement.HasRegisteredDevices;
    }

    /// <summary>
    /// サービスの状態から UI 表示状態を更新する。
    /// </summary>
    private void UpdateStateFromService()
    {
        if (_licenseService is null)
        {
            return;
        }

        // The login flag is copied even without an entitlement, so the panel can show logged in
        // with empty plan fields.
        IsLoggedIn = _licenseService.IsLoggedIn;

        if (_licenseService.IsLoggedIn && _licenseService.CurrentEntitlement is not null)
        {
            var plan = _licenseService.CurrentEntitlement.Plan;
            PlanDisplayText = FormatPlanDisplayText(plan);
            // Example: plan "Guest" gives IsTrialAvailable true and IsSubscriptionManageAvailable
            // false; "pro" gives the reverse; a null or blank plan gives both false.
            IsTrialAvailable = string.Equals(plan, "guest", StringComparison.OrdinalIgnoreCase);
            IsSubscriptionManageAvailable = !string.IsNullOrWhiteSpace(plan)
                && !string.Equals(plan, "guest", StringComparison.OrdinalIgnoreCase);
            CurrentEmailDisplayText = _licenseService.CurrentEmail ?? string.Empty;
        }
        else
        {
            PlanDisplayText = string.Empty;
            IsTrialAvailable = false;
            IsSubscriptionManageAvailable = false;
            CurrentEmailDisplayText = string.Empty;
        }
    }

    /// <summary>
    /// プラン code をメニュー表示用の日本語表記に変換する。
    /// 未知の値は先頭を大文字にして「{code}プラン」にする。
    /// </summary>
    private static string FormatPlanDisplayText(string? plan)
    {
        // Null or empty yields an empty label rather than a bare suffix.
        if (string.IsNullOrEmpty(plan))
        {
            return string.Empty;
        }

        // Known codes match case-insensitively; unknown codes keep their casing after the first
        // character, e.g. "team" becomes "Teamプラン" and "bASIC" becomes "BASICプラン".
        return plan.ToLowerInvariant() switch
        {
            "pro" => "Pro プラン",
            "free" => "Free プラン",
            "guest" => "ゲスト",
            _ => char.ToUpper(plan[0]) + plan.Substring(1) + "プラン",
        };
    }

    /// <summary>
    /// 起動時のセッション復元を試みる。
    /// 初期表示をブロックし続けないよう、
    /// 復元処理は最大 <see cref="RestoreSessionTimeout"/> までしか待たず、
    /// それ以上かかる場合は未認証状態として初期表示を進める。
    /// タイムアウト後も復元処理自体は後続のバックグラウンド継続として走り続けるため、
    /// 復元に成功した場合は遅れて状態が UI に反映される。
    /// </summary>
    public async Task TryRestoreSessionAsync()
    {
        // Without a service there is nothing to restore, and IsBusy is left untouched.
        if (_licenseService is null)
        {
            Log.Information("ライセンスサービスが未登録のため、セッション復元をスキップします");
            return;
        }

        // Disables every command while the restore runs, so no login can start alongside it.
        IsBusy = true;
        SetStatus("ログイン状態を確認しています...", isError: false);

        Task<bool> restoreTask;
        try
        {
            // Started outside the race so a synchronous throw from the service is caught here
            // instead of escaping the method.
            restoreTask = _licenseService.TryRestoreSessionAsync();
        }
        catch (Exception ex)
        {
            // 開始時点で同期的に例外が発生した場合も未認証状態で続行する
            Log.Warning(ex, "ライセンスセッション復元に失敗しました");
            IsBusy = false;
            ClearStatus();
            return;
        }

        // The delay gets its own token so it can be cancelled once the restore wins, instead of
        // leaving a timer running.
        using var restoreTimeoutCts = new CancellationTokenSource();
        var timeoutTask = Task.Delay(RestoreSessionTimeout, restoreTimeoutCts.Token);
        // Example with the 30-second default: a restore that finishes in 2 s wins, the timer is
        // cancelled and state is applied inline; one still running at 30 s loses and is handed to
        // the background continuation.
        if (await Task.WhenAny(restoreTask, timeoutTask) == restoreTask)
        {
            restoreTimeoutCts.Cancel();
            // A faulted restore also wins WhenAny; ObserveRestoreResultAsync logs the exception
            // and leaves the logged-out state in place.
            await ObserveRestoreResultAsync(restoreTask);
            IsBusy = false;
            ClearStatus();
            return;
        }

        // タイムアウト：復元処理はバックグラウンドで継続し、到着後に状態を反映する。
        Log.Warning("ライセンスセッション復元が {TimeoutSeconds} 秒以内に完了しなかったため、UIをタイムアウトさせます（復元処理自体はバックグラウンドで継続します）",
            RestoreSessionTimeout.TotalSeconds);
        // The UI is released here, but the slow-status message stays until the continuation clears
        // it or another status replaces it.
        IsBusy = false;
        SetStatus("ログイン状態の確認に時間がかかっています。しばらくお待ちください...", isError: false);
        // Stored so tests can await it through WaitForPendingRestoreContinuationAsync; a later
        // restore call overwrites it.
        _pendingRestoreContinuation = ContinueRestoreAfterTimeoutAsync(restoreTask);
    }

    private async Task ObserveRestoreResultAsync(Task<bool> restoreTask)
    {
        try
        {
            // The task has already completed, so this await only unwraps its result or rethrows
            // its exception.
            var restored = await restoreTask;
            Log.Information("ライセンスセッション復元: {Result}", restored ? "成功" : "未認証");
            UpdateStateFromService();
        }
        catch (Exception ex)
        {
            // 例外時は未認証状態のまま続行する
            Log.Warning(ex, "ライセンスセッション復元に失敗しました");
        }
    }

    /// <summary>
    /// <see cref="TryRestoreSessionAsync"/> が <see cref="RestoreSessionTimeout"/> で UI を解放した後も
    /// 走り続けるセッション復元タスクの到着を待ち、到着したら状態表示とエンタイトルメント状態（認証・プラン）を UI に反映する。
    /// 端末登録の確認は行わない。
    /// </summary>
    private async Task ContinueRestoreAfterTimeoutAsync(Task<bool> restoreTask)
    {
        bool restored;
        try
        {
            // No timeout here; this waits for the service however long it takes.
            restored = await restoreTask;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ライセンスセッション復元がタイムアウト後に失敗しました");
            // Disposal is checked both before posting and inside the posted action, since Dispose
            // can run while the action is queued.
            if (_disposed)
            {
                return;
            }
            DispatchToUiThread(() =>
            {
                if (_disposed)
                {
                    return;
                }
                ClearRestoreSessionSlowStatusIfUnchanged();
            });
            return;
        }

        if (_disposed)
        {
            return;
        }

        Log.Information("ライセンスセッション復元がタイムアウト後に完了しました: {Result}", restored ? "成功" : "未認証");

        // Same double disposal check as the failure path; state is re-read from the service rather
        // than from the restored flag.
        DispatchToUiThread(() =>
        {
            if (_disposed)
            {
                return;
            }
            UpdateStateFromService();
            // セッション復元では端末登録ダイアログを出さない方針のため、HandleEntitlementForDeviceRegistration は呼ばない
            ClearRestoreSessionSlowStatusIfUnchanged();
        });
    }

    /// <summary>
    /// タイムアウト時に表示した「確認に時間がかかっています」のステータスが、
    /// 復元完了を待つ間に他処理（ログイン等）によって上書きされていなければ消去する。
    /// </summary>
    private void ClearRestoreSessionSlowStatusIfUnchanged()
    {
        // Ordinal comparison against the exact text set on timeout; any other message, such as a
        // login error written meanwhile, is left alone.
        if (!string.Equals(StatusMessage, "ログイン状態の確認に時間がかかっています。しばらくお待ちください...", StringComparison.Ordinal))
        {
            return;
        }
        ClearStatus();
    }

    /// <summary>
    /// Same dispatch-or-inline rule as OnEntitlementChanged, used by the restore continuation,
    /// which may resume off the UI thread.
    /// </summary>
    private void DispatchToUiThread(Action action)
    {
        if (_dispatcher is not null)
        {
            _dispatcher.BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// テスト用: 直近の <see cref="TryRestoreSessionAsync"/> 呼び出し後も走り続けているタイムアウト後の
    /// セッション復元継続処理が完了するまで待機する。
    /// </summary>
    internal Task WaitForPendingRestoreContinuationAsync()
        => _pendingRestoreContinuation;

    /// <summary>
    /// ログイン。結果は状態プロパティで公開する。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        if (_licenseService is null)
        {
            return;
        }

        IsBusy = true;
        ClearStatus();

        // The previous source is disposed before it is replaced, so CancelLogin only reaches the
        // newest login.
        _loginCts?.Dispose();
        _loginCts = new CancellationTokenSource();

        try
        {
            // Raised before the await so the view can show progress; the finally block raises the
            // matching close request whatever the outcome.
            LoginProgressWindowRequested?.Invoke(this, EventArgs.Empty);

            await _licenseService.LoginAsync(_loginCts.Token);

            // After a successful login, all properties are re-read from the service.
            UpdateStateFromService();
        }
        catch (AuthException ex)
        {
            SetErrorStatus(GetErrorMessage(ex.ErrorCode));
            Log.Warning(ex, "ログインに失敗しました: {ErrorCode}", ex.ErrorCode);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as an error, so the status stays cleared.
            Log.Information("ログインがキャンセルされました");
        }
        catch (Exception ex)
        {
            SetErrorStatus("ログインに失敗しました。再度お試しください。");
            Log.Warning(ex, "ログイン中に予期しないエラーが発生しました");
        }
        finally
        {
            // IsBusy drops before the close request, so commands are already re-enabled when the
            // progress window closes.
            IsBusy = false;
            LoginProgressWindowCloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public void CancelLogin()
    {
        // No-op when no login has started; if the service then throws OperationCanceledException,
        // LoginAsync logs a cancellation and sets no error status.
        _loginCts?.Cancel();
    }

    private bool CanLogin() => !IsBusy && !IsLoggedIn;

    /// <summary>
    /// ログアウト。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        if (_licenseService is null)
        {
            return;
        }

        // Status is not cleared up front, so any previous message stays until logout succeeds or
        // fails.
        IsBusy = true;

        try
        {
            await _licenseService.LogoutAsync();
            // Fields are reset directly instead of through UpdateStateFromService, and the
            // dropdown is closed as well.
            IsLoggedIn = false;
            ClearStatus();
            PlanDisplayText = string.Empty;
            IsTrialAvailable = false;
            IsSubscriptionManageAvailable = false;
            CurrentEmailDisplayText = string.Empty;
            IsDropdownOpen = false;
        }
        catch (Exception ex)
        {
            // On failure the logged-in properties keep their previous values.
            SetErrorStatus("ログアウトに失敗しました。再度お試しください。");
            Log.Warning(ex, "ログアウト処理に失敗しました");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanLogout() => !IsBusy && IsLoggedIn;

    /// <summary>
    /// エンタイトルメント再取得。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        if (_licenseService is null)
        {
            return;
        }

        IsBusy = true;
        ClearStatus();

        try
        {
            var outcome = await _licenseService.RefreshEntitlementsAsync();
            // State is refreshed even when the outcome is not Refreshed, so the UI mirrors whatever
            // the service now holds.
            UpdateStateFromService();

            // Only a Refreshed outcome counts as success; every other outcome shows the same
            // network text as a thrown exception.
            if (outcome == LicenseRefreshOutcome.Refreshed)
            {
                // The success note clears itself after TransientStatusDuration unless another
                // message replaces it first.
                SetTransientStatus("プラン情報を更新しました。");
            }
            else
            {
                SetErrorStatus("最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。");
            }
        }
        catch (Exception ex)
        {
            SetErrorStatus("最新のプラン情報を確認できませんでした。ネットワーク接続を確認して、しばらくしてからもう一度お試しください。");
            Log.Warning(ex, "エンタイトルメント再取得に失敗しました");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRefresh() => !IsBusy && IsLoggedIn;

    private void OpenMyPageInBrowser(bool closeDropdownOnSuccess)
    {
        // The URL is rebuilt on each call; a base URL that fails here also makes CanOpenMyPage and
        // CanManageSubscription return false.
        if (!UrlHelper.TryBuildMyPageUrl(_webBaseUrl, out var myPageUrl))
        {
            Log.Warning("WebBaseUrl が未設定または不正なため、マイページを開けませんでした");
            return;
        }

        var opened = OpenBrowserLink(myPageUrl);
        // ManageSubscription passes true and OpenMyPage passes false, so only the former closes
        // the dropdown.
        if (opened && closeDropdownOnSuccess)
        {
            IsDropdownOpen = false;
        }
    }

    /// <summary>
    /// 無料期間を開始。トライアル登録はアカウント管理ウィンドウで受け持つため、
    /// dropdown を閉じてアカウント管理ウィンドウを開く。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartTrial))]
    private void StartTrial()
    {
        // Does not touch the license service; trial handling is left to the handlers of
        // ShowAccountWindowRequested.
        IsDropdownOpen = false;
        ShowAccountWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool CanStartTrial() => !IsBusy && IsTrialAvailable;

    /// <summary>
    /// プラン変更・解約（契約者向け導線）。契約管理は web 版マイページで行う。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageSubscription))]
    private void ManageSubscription()
    {
        OpenMyPageInBrowser(closeDropdownOnSuccess: true);
    }

    private bool CanManageSubscription()
    {
        // Needs a non-guest plan and a buildable my-page URL; the URL is built again each time
        // CanExecute is evaluated.
        return !IsBusy && IsSubscriptionManageAvailable
            && UrlHelper.TryBuildMyPageUrl(_webBaseUrl, out _);
    }

    /// <summary>
    /// マイページをブラウザーで開く。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenMyPage))]
    private void OpenMyPage()
    {
        OpenMyPageInBrowser(closeDropdownOnSuccess: false);
    }

    private bool CanOpenMyPage()
    {
        return !IsBusy && UrlHelper.TryBuildMyPageUrl(_webBaseUrl, out _);
    }

    /// <summary>
    /// 新規登録ページを開き、アプリ側のステータス欄にも案内メッセージを表示する。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSignup))]
    private void OpenSignup()
    {
        if (!UrlHelper.TryBuildSignupUrl(_webBaseUrl, out var signupUrl))
        {
            Log.Warning("WebBaseUrl が未設定または不正なため、新規登録ページを開けませんでした");
            return;
        }

        if (OpenBrowserLink(signupUrl))
        {
            IsDropdownOpen = false;
            // Shown only after the browser opened; on failure, OpenBrowserLink has already set the
            // error status and shown the dialog.
            SetTransientStatus("ブラウザで新規登録ページを開きました。登録完了後に届く確認メールのリンクを開き、このアプリの「ログイン」から改めてログインしてください。");
        }
    }

    private bool CanOpenSignup()
    {
        return !IsBusy && UrlHelper.TryBuildSignupUrl(_webBaseUrl, out _);
    }

    /// <summary>
    /// OpenBrowserLink compares against this, so a later successful open clears only this specific
    /// error.
    /// </summary>
    private const string BrowserOpenFailureMessage = "ブラウザーを開けませんでした。";

    /// <summary>
    /// サポートページを開く。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSupport))]
    private void OpenSupport()
    {
        if (!UrlHelper.TryBuildSupportUrl(_webBaseUrl, out var supportUrl))
        {
            Log.Warning("WebBaseUrl が未設定または不正なため、サポートページを開けませんでした");
            return;
        }
        if (OpenBrowserLink(supportUrl))
        {
            IsDropdownOpen = false;
        }
    }

    private bool OpenBrowserLink(string? url)
    {
        // A null result means the page opened; any other value is the text shown in the warning
        // dialog.
        var failure = _browserLinks.Open(url, "ページをご確認ください。");
        if (failure is null)
        {
            // Cleared only if it is the earlier open-failure text; any other message stays.
            if (StatusMessage == BrowserOpenFailureMessage)
            {
                ClearStatus();
            }

            return true;
        }

        // 開けなかった事実は案内と同時にステータス欄へ残す。
        SetErrorStatus(BrowserOpenFailureMessage);
        _linkDialogs.ShowWarning(failure, "リンクを開けませんでした");

        return false;
    }

    private bool CanOpenSupport()
    {
        return !IsBusy && UrlHelper.TryBuildSupportUrl(_webBaseUrl, out _);
    }

    /// <summary>
    /// アカウント管理ウィンドウの表示を要求する（ログイン済みの場合のみ）。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowAccountWindow))]
    private void ShowAccountWindow()
    {
        IsDropdownOpen = false;
        ShowAccountWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool CanShowAccountWindow() => !IsBusy && IsLoggedIn;

    /// <summary>
    /// アカウント管理ウィンドウの表示リクエスト。
    /// </summary>
    public event EventHandler? ShowAccountWindowRequested;

    /// <summary>
    /// ログイン処理中のステータスウィンドウ表示リクエスト（呼び出し元の View 層が、
    /// ウィンドウの表示/クローズ操作をフレームワーク固有のウィンドウクラスにカプセル
    /// 化するために使用する）。
    /// </summary>
    public event EventHandler? LoginProgressWindowRequested;

    /// <summary>
    /// ログイン処理中のステータスウィンドウのクローズリクエスト。
    /// </summary>
    public event EventHandler? LoginProgressWindowCloseRequested;

    /// <summary>
    /// 認証エラーコードから表示用メッセージへ変換する。
    /// </summary>
    private static string GetErrorMessage(AuthErrorCode errorCode)
    {
        // RefreshFailed and SessionRevoked share one message; codes not listed get the generic
        // login failure text.
        return errorCode switch
        {
            AuthErrorCode.Timeout => "ログインがタイムアウトしました。再度お試しください。",
            AuthErrorCode.NetworkError => "サーバーに接続できません。ネットワーク接続を確認してください。",
            AuthErrorCode.RefreshFailed => "セッションの有効期限が切れました。再度ログインしてください。",
            AuthErrorCode.SessionRevoked => "セッションの有効期限が切れました。再度ログインしてください。",
            AuthErrorCode.CsrfMismatch => "セキュリティ検証に失敗しました。再度お試しください。",
            AuthErrorCode.ServerError => "サーバーエラーが発生しました。しばらくしてから再度お試しください。",
            AuthErrorCode.ListenerUnavailable => "ログインに使用するポート (48134-48138) を利用できません。アプリを再起動しても解決しない場合は、サポートへお問い合わせください。",
            AuthErrorCode.AuthorizationDenied => "ログインがキャンセルされました。再度お試しください。",
            _ => "ログインに失敗しました。再度お試しください。"
        };
    }

    private void SetErrorStatus(string message)
    {
        SetStatus(message, isError: true);
    }

    private void ClearStatus()
    {
        SetStatus(string.Empty, isError: false);
    }

    private void SetStatus(string message, bool isError)
    {
        // Any pending transient auto-clear is cancelled first, so a new message, including an
        // empty one, is not erased by an old timer.
        _transientStatusCts?.Cancel();
        _transientStatusCts?.Dispose();
        _transientStatusCts = null;

        // The error flag is set before the message, so bindings that react to the message already
        // see the matching flag.
        IsStatusError = isError;
        StatusMessage = message;
    }

    /// <summary>
    /// 一時的な通常メッセージを表示し、<see cref="TransientStatusDuration"/> 経過後に本文が変わっていない場合のみ消去する。
    /// </summary>
    private void SetTransientStatus(string message)
    {
        // SetStatus cancels the previous timer before this one is stored, so only the newest
        // auto-clear stays live.
        SetStatus(message, isError: false);
        var cts = new CancellationTokenSource();
        _transientStatusCts = cts;
        // Fire-and-forget; the task handles its own cancellation and is not awaited.
        _ = ClearStatusAfterDelayAsync(message, cts.Token);
    }

    private async Task ClearStatusAfterDelayAsync(string message, CancellationToken ct)
    {
        try
        {
            // With ConfigureAwait(false), the code below may run on a pool thread, hence the
            // dispatch further down.
            await Task.Delay(TransientStatusDuration, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        void ClearIfUnchanged()
        {
            // Re-checked after dispatch, because SetStatus may have cancelled the token while the
            // action was queued.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            // Example: a success note is shown, then a different message arrives within five
            // seconds; the texts differ, so the newer message survives.
            if (!string.Equals(StatusMessage, message, StringComparison.Ordinal))
            {
                return;
            }
            // Written directly; ClearStatus would cancel and dispose the current token source and
            // set it to null.
            StatusMessage = string.Empty;
            IsStatusError = false;
        }

        if (_dispatcher is not null)
        {
            _dispatcher.BeginInvoke(ClearIfUnchanged);
        }
        else
        {
            ClearIfUnchanged();
        }
    }

    public void Dispose()
    {
        // Set first so a restore continuation that is already running sees it before anything else
        // is released.
        _disposed = true;
        // Releases the entitlement subscription held since construction.
        _subscriptions.Dispose();
        _loginCts?.Dispose();
        // Cancels a pending auto-clear; a clear already queued on the dispatcher sees the
        // cancelled token and does nothing.
        _transientStatusCts?.Cancel();
        _transientStatusCts?.Dispose();
        _transientStatusCts = null;
    }
}
