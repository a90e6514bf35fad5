/*
 * Keeps the application's current license entitlement in one place. It derives that entitlement
 * from the signed access token held by the auth client, and updates it from login, logout, session
 * restore, explicit refresh, server notices about this device, and session events raised by the
 * auth client. Foreground calls hold the single-slot semaphore while they read the session,
 * validate the token and store the result. They release it before the device-possession check and
 * before raising EntitlementChanged. Auth events and the downgrade retry timer append work to one
 * serialized background task chain that takes the same semaphore. Downgrades found there can be
 * held back while a gate reports a reason, and are retried on a timer.
 */
using GalreMex.Services.License.Models;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.Services.License;

/// <summary>
/// ライセンスv2 統合ファサード。
/// ブラウザ認証（IBrowserAuthService）、Supabase セッション（ISupabaseAuthClient）、
/// エンタイトルメント解決（IEntitlementService）を束ね、
/// アプリケーション層からの単一エントリポイントとして機能する。
///
/// - 状態保持（CurrentEntitlement）とトークンの署名検証はこのクラスに集約する。
///   認証セッション SDK（ISupabaseAuthClient）の TokenRefreshed などを起点とする非同期な状態変化も、
///   ここでエンタイトルメントの再評価と更新に集約する。
/// - API 送信に付与するアクセストークンの供給はこのクラスが担い、
///   送信先の判断は利用側（アプリケーション層）の責務とする。
/// - このクラス自身はファイル I/O やプロセス起動を直接行わない。
/// </summary>
public class LicenseService : ILicenseService, IDisposable
{
    /// <summary>
    /// The constructor rejects null for these five collaborators. The account service, device id
    /// provider, downgrade gate and dispatcher below may be null, and a null one switches off the
    /// feature that uses it.
    /// </summary>
    private readonly IBrowserAuthService _browserAuth;
    private readonly ISupabaseAuthClient _supabaseAuth;
    private readonly IEntitlementService _entitlementService;
    private readonly IJwtClaimsParser _jwtParser;
    private readonly IJwksProvider _jwksProvider;
    /// <summary>
    /// If this or the device id provider is null, EnforceDevicePossessionAsync returns its input
    /// untouched. If this alone is null, ApplyDeviceHintsLocked never swaps an authorized
    /// entitlement for the device-error fallback.
    /// </summary>
    private readonly IAccountService? _accountService;
    private readonly IDeviceIdProvider? _deviceIdProvider;
    /// <summary>
    /// Taken from the browser login result and cleared by LogoutAsync. A SignedOut event handled in
    /// the background does not clear it.
    /// </summary>
    private string? _deviceRegistrationCodeVerifier;
    private readonly IEntitlementDowngradeGate? _downgradeGate;
    private readonly IDispatcher? _dispatcher;
    /// <summary>
    /// The constructor checks that this is positive. It serves as both the first delay and the
    /// repeat period of the retry timer while a downgrade is pending.
    /// </summary>
    private readonly TimeSpan _downgradeRetryInterval;
    private readonly System.Threading.Timer _downgradeRetryTimer;
    // 降格保留中のエンタイトルメントはロックで保護して読み書きする
    private EntitlementResponse? _pendingDowngrade;
    /// <summary>
    /// Set only by NotifyTrialDeviceBlockedAsync and reset only by LoginAsync. While it is true,
    /// every token evaluation turns an authorized or not_registered device status into
    /// trial_blocked.
    /// </summary>
    private bool _trialDeviceBlocked;
    /// <summary>
    /// Paired with _localDeviceRegistrationToken. A Registered hint is dropped as soon as the
    /// session token differs from the recorded one. A NotRegistered hint stays until login or until
    /// a later registration notice replaces it.
    /// </summary>
    private LocalDeviceRegistrationHint _localDeviceRegistration;
    /// <summary>
    /// Attempted means a possession verdict exists. ApplyDeviceHintsLocked uses attempted together
    /// with not-verified to replace an authorized entitlement with the device-error fallback.
    /// Verified makes EnforceDevicePossessionAsync skip the server check.
    /// </summary>
    private bool _deviceProofAttempted;
    private bool _devicePossessionVerified;
    /// <summary>
    /// The in-flight possession check and the token it was started for. Concurrent callers that
    /// hold the same token await one shared task instead of starting a second server call.
    /// </summary>
    private Task<DevicePossessionVerificationResult>? _devicePossessionVerificationTask;
    private string? _devicePossessionVerificationToken;
    /// <summary>
    /// Incremented on login, on logout and on SignedOut normalization. A possession result whose
    /// generation no longer matches is thrown away, even if the token string happens to be equal.
    /// </summary>
    private long _authenticationGeneration;
    private string? _localDeviceRegistrationToken;
    /// <summary>
    /// Read without the semaphore by the dispatcher callback, by the queue, and by the background
    /// methods. It is volatile so those threads see the flag once Dispose sets it.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>現在ログイン中かどうか（Supabase セッションが存在する場合に true）。</summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(_supabaseAuth.CurrentSession?.AccessToken);

    /// <summary>現在のエンタイトルメント情報。未取得時は <c>null</c>。</summary>
    public EntitlementResponse? CurrentEntitlement { get; private set; }

    /// <summary>現在ログイン中のアカウントメールアドレス。未ログイン時は <c>null</c>。</summary>
    public string? CurrentEmail => CurrentEntitlement?.Email;

    /// <summary>エンタイトルメントが更新された際に発火される。</summary>
    public event EventHandler<EntitlementResponse>? EntitlementChanged;

    /// <summary>
    /// Not reentrant. Every method ending in Locked assumes the caller already holds it.
    /// EnforceDevicePossessionAsync and OnEntitlementChanged take or need the lock to be free, so
    /// callers must release it before calling them.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Guards only the replacement of _backgroundWork, so that two threads queuing at once both
    /// extend the same chain.
    /// </summary>
    private readonly object _backgroundSync = new();
    // 非同期の状態変更は必ずこのタスクへ直列化する
    private Task _backgroundWork = Task.CompletedTask;

    public LicenseService(
        IBrowserAuthService browserAuth,
        ISupabaseAuthClient supabaseAuth,
        IEntitlementService entitlementService,
        IJwtClaimsParser jwtParser,
        IJwksProvider jwksProvider,
        IEntitlementDowngradeGate? downgradeGate = null,
        IDispatcher? dispatcher = null,
        TimeSpan? downgradeRetryInterval = null,
        IAccountService? accountService = null,
        IDeviceIdProvider? deviceIdProvider = null)
    {
        _browserAuth = browserAuth ?? throw new ArgumentNullException(nameof(browserAuth));
        _supabaseAuth = supabaseAuth ?? throw new ArgumentNullException(nameof(supabaseAuth));
        _entitlementService = entitlementService ?? throw new ArgumentNullException(nameof(entitlementService));
        _jwtParser = jwtParser ?? throw new ArgumentNullException(nameof(jwtParser));
        _jwksProvider = jwksProvider ?? throw new ArgumentNullException(nameof(jwksProvider));
        _accountService = accountService;
        _deviceIdProvider = deviceIdProvider;
        _downgradeGate = downgradeGate;
        _dispatcher = dispatcher;
        // When no interval is passed the default is 60 seconds. A zero or negative value is
        // rejected on the next line, before the timer is built.
        _downgradeRetryInterval = downgradeRetryInterval ?? TimeSpan.FromSeconds(60);
        if (_downgradeRetryInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(downgradeRetryInterval), "降格の再試行間隔は正の値である必要があります");
        }
        // Created with infinite due time and period, so it stays idle until
        // ArmDowngradeRetryTimer. Each tick queues TryApplyPendingDowngradeAsync on the background
        // chain instead of running it on the timer thread. This keeps it ordered with the
        // auth-event re-evaluations.
        _downgradeRetryTimer = new System.Threading.Timer(
            _ => QueueBackgroundWork(TryApplyPendingDowngradeAsync),
            null,
            System.Threading.Timeout.InfiniteTimeSpan,
            System.Threading.Timeout.InfiniteTimeSpan);
        // Subscribed last, after every field is set. Dispose removes it.
        _supabaseAuth.AuthStateChanged += OnAuthStateChanged;
    }

    /// <summary>
    /// 起動後に保存済みセッションを復元する。
    /// JWT のローカル検証（JWKS）とエンタイトルメント取得を行う。
    /// </summary>
    /// <param name="ct">中断トークン。</param>
    /// <returns>復元に成功した場合 <c>true</c>。未ログインまたは不正トークンの場合 <c>false</c>。</returns>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken ct = default)
    {
        // Any exception here ends restore, cancellation included. No token can be verified without
        // keys, so the guest fallback is stored and false is returned. The saved session is left
        // untouched.
        try
        {
            await _jwksProvider.EnsureInitializedAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: JWKS 取得失敗。署名検証ができないため未ログイン扱いにします。");
            await _lock.WaitAsync(ct);
            EntitlementResponse fallback;
            try
            {
                fallback = SetGuestEntitlementLocked();
            }
            finally
            {
                _lock.Release();
            }

            // Raised only after the semaphore is released, because subscribers run synchronously
            // when already on the dispatcher thread.
            OnEntitlementChanged(fallback);
            return false;
        }

        // kid が JWKS に無く検証できなかった token を保持し、鍵を取り直して再検証する（RefreshJwksIfUnknownKidAsync）
        string? unresolvedKidToken = null;

        // The lock stays held across RestoreSessionLocked, which can make network calls through
        // the auth client. Other foreground and background callers wait until restore settles.
        await _lock.WaitAsync(ct);
        EntitlementResponse? notify;
        bool result;
        try
        {
            // セッション復元で例外が出る異常系でも、未処理例外でクライアントをクラッシュさせない。
            var restoreThrew = false;
            AuthSession? session;
            try
            {
                // 保存済みセッションの復元は SDK に委譲する。
                session = await RestoreSessionLocked(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates. Any other restore failure degrades to guest below.
                throw;
            }
            catch (Exception ex)
            {
                restoreThrew = true;
                Log.Warning(ex, "License v2: セッション復元で例外が発生しました。ゲストとして継続します。");
                session = null;
            }

            bool clearRestoredSession;
            // Example: restore threw but the client still holds a token. The guest fallback is
            // stored, false is returned, and clearRestoredSession drops that local session.
            // Without a throw, SetGuestForMissingSessionLocked picks the guest kind from what
            // storage still holds.
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
            {
                if (!restoreThrew)
                {
                    Log.Information("保存済みセッションが見つかりません");
                }

                notify = restoreThrew
                    ? SetGuestEntitlementLocked()
                    : SetGuestForMissingSessionLocked();
                result = false;
                clearRestoredSession = restoreThrew && !string.IsNullOrEmpty(_supabaseAuth.CurrentSession?.AccessToken);
            }
            else
            {
                // Restore validates with the local JWT parser. LoginAsync instead builds the
                // entitlement through the entitlement service.
                var parseResult = _jwtParser.Parse(session.AccessToken);
                if (parseResult.Status == JwtParseStatus.Success)
                {
                    notify = SetEntitlementLocked(ApplyDeviceHintsLocked(parseResult.Entitlement!, session.AccessToken));
                    result = true;
                    clearRestoredSession = false;
                }
                else if (parseResult.IsUnknownKid)
                {
                    // 起動直後は JWKS に kid が無いことがある。JWKS を取り直して再検証する
                    unresolvedKidToken = session.AccessToken;
                    // Nothing is stored or raised yet, because the key set is refreshed outside
                    // the lock and the session is judged again afterwards.
                    notify = null;
                    result = false;
                    clearRestoredSession = false;
                }
                else
                {
                    // A token that fails for any other reason ends as the signed-out guest, and
                    // the local session is discarded.
                    Log.Warning("License v2: 復元したセッションの JWT が無効 ({Reason})。ローカルセッションを破棄してゲストに戻します。", parseResult.FailureReason);
                    notify = SetSignedOutGuestEntitlementLocked();
                    result = false;
                    clearRestoredSession = true;
                }
            }

            if (clearRestoredSession)
            {
                ClearRestoredLocalSessionLocked();
            }
        }
        finally
        {
            _lock.Release();
        }

        if (unresolvedKidToken != null)
        {
            // The refresh reparses the token itself. The re-evaluation then reads whatever token
            // the client holds at that point, which may no longer be the one saved above.
            await RefreshJwksIfUnknownKidAsync(unresolvedKidToken, ct);

            await _lock.WaitAsync(ct);
            try
            {
                var postRefreshState = EvaluateRestoredSessionAfterJwksRefreshLocked();
                notify = postRefreshState.Entitlement;
                result = postRefreshState.IsRestored;
                if (postRefreshState.ShouldClearLocalSession)
                {
                    ClearRestoredLocalSessionLocked();
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        // Example: a restored Pro entitlement with status authorized whose key possession is
        // rejected becomes the device-error fallback. Its status is then error, so restore reports
        // false even though a session exists.
        if (notify is not null)
        {
            notify = await EnforceDevicePossessionAsync(notify, _supabaseAuth.CurrentSession?.AccessToken, ct);
            if (notify.DeviceStatus == "error")
            {
                result = false;
            }
        }

        if (notify is not null)
        {
            OnEntitlementChanged(notify);
        }

        return result;
    }

    /// <summary>
    /// Runs with the semaphore held. A failure to delete the local session is logged and swallowed,
    /// so the guest state already stored stands.
    /// </summary>
    private void ClearRestoredLocalSessionLocked()
    {
        try
        {
            _supabaseAuth.ClearLocalSession();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ローカルセッションの破棄に失敗しました。ゲスト状態は維持します。");
        }
    }

    /// <summary>
    /// ブラウザ OAuth 認可コードフローでログインする。
    /// ブラウザ認証 → セッション確立 → JWT 検証 → エンタイトルメント更新の順で実行する。
    /// </summary>
    /// <param name="ct">中断トークン。</param>
    public async Task LoginAsync(CancellationToken ct = default)
    {
        // Unlike restore, a key-set or browser failure here propagates to the caller, and no state
        // is changed.
        await _jwksProvider.EnsureInitializedAsync(ct);

        // The browser round trip happens outside the lock, so a background re-evaluation can run
        // while the user is signing in.
        var tokens = await _browserAuth.AuthenticateAsync(ct);

        // トークンの kid が JWKS に無ければ、セッション確立の前に鍵を取り直す
        await RefreshJwksIfUnknownKidAsync(tokens.AccessToken, ct);

        await _lock.WaitAsync(ct);
        EntitlementResponse? notify;
        try
        {
            // The session is set first, because UpdateEntitlementsFromCurrentTokenLocked reads the
            // token back from the client. The generation bump then invalidates any possession
            // check still running for the previous account. The resets start this account with no
            // trial block, no registration hint and no possession verdict.
            await _supabaseAuth.SetSessionAsync(tokens.AccessToken, tokens.RefreshToken, ct);
            _deviceRegistrationCodeVerifier = tokens.DeviceRegistrationCodeVerifier;
            _authenticationGeneration++;
            _trialDeviceBlocked = false;
            _localDeviceRegistration = LocalDeviceRegistrationHint.None;
            _localDeviceRegistrationToken = null;
            _deviceProofAttempted = false;
            _devicePossessionVerified = false;
            notify = UpdateEntitlementsFromCurrentTokenLocked();
        }
        finally
        {
            _lock.Release();
        }

        if (notify is not null)
        {
            notify = await EnforceDevicePossessionAsync(notify, _supabaseAuth.CurrentSession?.AccessToken, ct);
        }
        if (notify is not null)
        {
            OnEntitlementChanged(notify);
        }
    }

    /// <summary>
    /// Returns the input when the check is disabled, not needed, or already verified. It returns
    /// the device-error fallback, which is also stored, when possession fails. If the session or
    /// account changed while waiting, it returns whatever is currently stored instead of the
    /// caller's value.
    /// </summary>
    private async Task<EntitlementResponse?> EnforceDevicePossessionAsync(EntitlementResponse entitlement, string? accessToken, CancellationToken ct)
    {
        if (_accountService == null || _deviceIdProvider == null || string.IsNullOrEmpty(accessToken))
        {
            return entitlement;
        }

        Task<DevicePossessionVerificationResult> verificationTask;
        long authenticationGeneration;
        await _lock.WaitAsync(ct);
        try
        {
            // The caller captured the token before this call. If the session has moved on, its
            // entitlement is stale, so the stored one is returned.
            if (!string.Equals(_supabaseAuth.CurrentSession?.AccessToken, accessToken, StringComparison.Ordinal))
            {
                return CurrentEntitlement ?? EntitlementResponse.CreateGuestFallback();
            }
            // Guests, entitlements whose device is not authorized, and sessions already proven
            // skip the server call.
            if (entitlement.Plan == "guest" || entitlement.DeviceStatus != "authorized" || _devicePossessionVerified)
            {
                return entitlement;
            }

            authenticationGeneration = _authenticationGeneration;
            // Example: a background re-evaluation and RefreshEntitlementsAsync both reach here
            // with the same token. The second caller awaits the first caller's task.
            if (_devicePossessionVerificationTask != null
                && string.Equals(_devicePossessionVerificationToken, accessToken, StringComparison.Ordinal))
            {
                verificationTask = _devicePossessionVerificationTask;
            }
            else
            {
                verificationTask = VerifyDevicePossessionCoreAsync(accessToken, _deviceIdProvider.GetDeviceId());
                _devicePossessionVerificationTask = verificationTask;
                _devicePossessionVerificationToken = accessToken;
            }
        }
        finally
        {
            _lock.Release();
        }

        // Awaited outside the lock. The caller's cancellation token does not interrupt this wait,
        // because the shared task itself runs uncancellable.
        var verificationResult = await verificationTask.ConfigureAwait(false);

        // Reacquired without cancellation, so the in-flight slot is always cleared and the result
        // always judged once the check finishes.
        await _lock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Clears the slot only if no later call replaced it with a task for a newer token.
            if (ReferenceEquals(_devicePossessionVerificationTask, verificationTask))
            {
                _devicePossessionVerificationTask = null;
                _devicePossessionVerificationToken = null;
            }
            // Both guards are needed: the token check catches refreshes, and the generation check
            // catches logout and login even when the token text is the same.
            if (!string.Equals(_supabaseAuth.CurrentSession?.AccessToken, accessToken, StringComparison.Ordinal))
            {
                Log.Information("端末鍵の所持確認中にアクセストークンが更新されたため、結果を破棄します。");
                return CurrentEntitlement ?? EntitlementResponse.CreateGuestFallback();
            }
            if (_authenticationGeneration != authenticationGeneration)
            {
                Log.Information("端末鍵の所持確認中にログインアカウントが変わったため、結果を破棄します。");
                return CurrentEntitlement ?? EntitlementResponse.CreateGuestFallback();
            }

            // Once verified, later calls skip the server, until login, logout or SignedOut resets
            // the flags.
            if (verificationResult == DevicePossessionVerificationResult.Verified)
            {
                _deviceProofAttempted = true;
                _devicePossessionVerified = true;
                return entitlement;
            }

            _devicePossessionVerified = false;
            // Rejected keeps attempted true, so every later evaluation of an authorized token is
            // forced to device error without calling the server again. A transient failure leaves
            // attempted false, so the next evaluation passes through unchanged and the server
            // check runs again.
            _deviceProofAttempted = verificationResult == DevicePossessionVerificationResult.Rejected;
            if (_deviceProofAttempted)
            {
                Log.Warning("登録済み端末鍵の所持を確認できないため、Pro機能を制限します。");
            }
            else
            {
                Log.Warning("端末鍵の所持確認が一時的に完了しませんでした。次回更新時に再試行します。");
            }
            // The fallback keeps the account email so email-matched notices can still apply.
            // Storing it through SetEntitlementLocked also cancels any pending downgrade.
            var restricted = EntitlementResponse.CreateDeviceErrorFallback();
            restricted.Email = entitlement.Email;
            return SetEntitlementLocked(restricted);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Separates a definite answer from a failure to get one, which decides whether the restriction
    /// is retried.
    /// </summary>
    private enum DevicePossessionVerificationResult
    {
        Verified,
        Rejected,
        TransientFailure
    }

    private async Task<DevicePossessionVerificationResult> VerifyDevicePossessionCoreAsync(string accessToken, string deviceId)
    {
        try
        {
            // The server's boolean maps to Verified or Rejected. Any exception maps to
            // TransientFailure. CancellationToken.None is used so that one caller cancelling
            // cannot cancel a task other callers share.
            return await _accountService!
                .VerifyDevicePossessionAsync(accessToken, deviceId, CancellationToken.None)
                .ConfigureAwait(false)
                ? DevicePossessionVerificationResult.Verified
                : DevicePossessionVerificationResult.Rejected;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "端末鍵の所持確認中に一時的なエラーが発生しました。");
            return DevicePossessionVerificationResult.TransientFailure;
        }
    }

    /// <summary>
    /// サインアウトしてゲストに戻す。
    /// </summary>
    /// <param name="ct">中断トークン。</param>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        EntitlementResponse notification;
        try
        {
            try
            {
                // Remote sign-out failures are logged and ignored, so the local state always
                // becomes guest once the lock is acquired. Only cancelling that lock wait stops
                // it.
                await _supabaseAuth.SignOutAsync(ct);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SignOut で例外が発生しましたが、ローカル状態のゲスト化を継続します。");
            }

            // Invalidates in-flight possession checks for the session being left. The trial block
            // and the registration hint stay until the next login.
            _authenticationGeneration++;
            _deviceRegistrationCodeVerifier = null;
            notification = SetSignedOutGuestEntitlementLocked();
            Log.Information("ログアウトしました");
        }
        finally
        {
            _lock.Release();
        }

        OnEntitlementChanged(notification);
    }

    /// <summary>
    /// エンタイトルメントを再取得する（「再取得」ボタン用）。
    /// セッションを refresh してから JWT 検証してエンタイトルメントを更新する。
    /// refresh が失敗した場合は現在のトークンの範囲で再評価する（戻り値 Refreshed:
    /// セッションを更新して再評価 / Failed: refresh に失敗し現在のトークンで再評価 /
    /// Unverified: 現在のトークンを検証できなかった）。
    /// </summary>
    /// <param name="ct">中断トークン。</param>
    public async Task<LicenseRefreshOutcome> RefreshEntitlementsAsync(CancellationToken ct = default)
    {
        var refreshFailed = false;
        // Without a session nothing is refreshed, and the lock-held step below stores the guest
        // kind that matches storage.
        if (_supabaseAuth.CurrentSession != null)
        {
            // ネットワーク I/O のため排他ロックの外で実行する
            try
            {
                // Runs outside the semaphore because it is network I/O. The token it produces is
                // read back from the client afterwards.
                await _supabaseAuth.RefreshSessionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // オフライン等で refresh に失敗しても現在のトークンで再評価する
                refreshFailed = true;
                Log.Warning(ex, "License v2: トークン refresh に失敗。現在のトークンで再評価します。");
            }

            // Uses the token now held by the client, whether or not the refresh succeeded.
            await RefreshJwksIfUnknownKidAsync(_supabaseAuth.CurrentSession?.AccessToken, ct);
        }

        await _lock.WaitAsync(ct);
        bool unverified;
        EntitlementResponse? notify;
        try
        {
            (notify, unverified) = ReevaluateForExplicitRefreshLocked();
        }
        finally
        {
            _lock.Release();
        }

        if (notify is not null)
        {
            notify = await EnforceDevicePossessionAsync(notify, _supabaseAuth.CurrentSession?.AccessToken, ct);
        }
        if (notify is not null)
        {
            OnEntitlementChanged(notify);
        }

        // Unverified wins over Failed. Example: the refresh fails offline and the old token's key
        // id is unknown while an entitlement is held. The entitlement is kept, no event is raised,
        // and Unverified is returned.
        if (unverified)
        {
            return LicenseRefreshOutcome.Unverified;
        }

        return refreshFailed ? LicenseRefreshOutcome.Failed : LicenseRefreshOutcome.Refreshed;
    }

    /// <summary>
    /// 認証セッションの現在のアクセストークンを返す（未ログイン時は <c>null</c>）。
    /// 送信先（サーバー）の選択は利用側の責務とし、このクラスはトークンの供給のみを行う。
    /// </summary>
    public string? GetAccessToken() => _supabaseAuth.CurrentSession?.AccessToken;

    /// <summary>
    /// サーバーからトライアル利用済み応答（HTTP 409 <c>trial_already_used</c>）を受け取ったことを通知する。
    /// 新しいアクセストークンを受け取るまで、現在のエンタイトルメントを制限状態として扱う。
    /// </summary>
    public async Task NotifyTrialDeviceBlockedAsync(string expectedAccountEmail, CancellationToken ct = default)
    {
        EntitlementResponse? notify = null;
        await _lock.WaitAsync(ct);
        try
        {
            // Ordinal match against the stored entitlement's email. A notice for another account
            // is ignored, and so is any notice received while no entitlement or email is stored.
            if (!string.Equals(CurrentEntitlement?.Email, expectedAccountEmail, StringComparison.Ordinal))
            {
                Log.Information("License v2: デバイス登録の応答元と現在のログインアカウントが異なるため、トライアル利用済みの判定を適用しません。");
                return;
            }
            // Without a token there is nothing to restrict, so the flag is not set.
            if (string.IsNullOrEmpty(_supabaseAuth.CurrentSession?.AccessToken))
            {
                return;
            }
            // The flag survives token refreshes and logout, and is cleared only by LoginAsync. The
            // entitlement is rebuilt at once through the entitlement service with the block
            // applied.
            _trialDeviceBlocked = true;
            Log.Information("License v2: サーバーがこのデバイスをトライアル利用済みと判定しました。新しいトークンを取得するまで Pro 限定機能を制限します。");
            notify = UpdateEntitlementsFromCurrentTokenLocked();
        }
        finally
        {
            _lock.Release();
        }

        if (notify is not null)
        {
            OnEntitlementChanged(notify);
        }
    }

    /// <summary>
    /// サーバーからデバイス登録応答を受け取り、この端末の登録状態を現在のアクセストークンに対する暫定判定として反映する。
    /// 応答が現在のアカウントに対するものでない場合は無視する。
    /// </summary>
    public async Task NotifyLocalDeviceRegistrationAsync(bool isRegistered, string expectedAccountEmail, CancellationToken ct = default)
    {
        EntitlementResponse? notify = null;
        await _lock.WaitAsync(ct);
        try
        {
            if (!string.Equals(CurrentEntitlement?.Email, expectedAccountEmail, StringComparison.Ordinal))
            {
                Log.Information("License v2: デバイス登録の応答元と現在のログインアカウントが異なるため、登録状態の判定を適用しません。");
                return;
            }
            var currentAccessToken = _supabaseAuth.CurrentSession?.AccessToken;
            if (string.IsNullOrEmpty(currentAccessToken))
            {
                return;
            }
            // The hint is tied to the current token. A Registered hint lapses on the next token,
            // while NotRegistered stays until login or another notice.
            _localDeviceRegistration = isRegistered ? LocalDeviceRegistrationHint.Registered : LocalDeviceRegistrationHint.NotRegistered;
            _localDeviceRegistrationToken = currentAccessToken;
            // The server's answer counts as the possession verdict. Registered marks the device
            // proven, so no server check follows. NotRegistered turns an authorized status into
            // not_registered, which the proof rule does not touch.
            _deviceProofAttempted = true;
            _devicePossessionVerified = isRegistered;
            Log.Information("License v2: サーバーの応答によりこの端末を{State}として扱います (新しいトークンを取得するまでの暫定)。", isRegistered ? "登録済み" : "未登録");
            notify = UpdateEntitlementsFromCurrentTokenLocked();
        }
        finally
        {
            _lock.Release();
        }

        if (notify is not null)
        {
            OnEntitlementChanged(notify);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that queued callbacks and background work stop early. Work
        // already running is not awaited. Its next semaphore wait throws ObjectDisposedException,
        // which the background methods catch and ignore.
        _disposed = true;
        _supabaseAuth.AuthStateChanged -= OnAuthStateChanged;
        _downgradeRetryTimer.Dispose();
        _lock.Dispose();
    }

    /// <summary>
    /// Returns what to store and whether the token could not be verified. A failure other than an
    /// unknown key id yields the guest fallback and Unverified false.
    /// </summary>
    private (EntitlementResponse? Notify, bool Unverified) ReevaluateForExplicitRefreshLocked()
    {
        var accessToken = _supabaseAuth.CurrentSession?.AccessToken;
        if (string.IsNullOrEmpty(accessToken))
        {
            return (SetGuestForMissingSessionLocked(), false);
        }

        var result = _jwtParser.Parse(accessToken);
        if (result.Status == JwtParseStatus.Success)
        {
            return (SetEntitlementLocked(ApplyDeviceHintsLocked(result.Entitlement!, accessToken)), false);
        }

        // Keeps the stored entitlement and raises nothing, on the expectation that the caller will
        // try again later.
        if (result.IsUnknownKid && CurrentEntitlement != null)
        {
            // トークンの kid が JWKS に無いときは、現状のエンタイトルメントを据え置く
            Log.Warning("License v2: JWKS に kid が無く検証できません ({Reason})。エンタイトルメントは据え置きます。", result.FailureReason);
            return (null, true);
        }

        Log.Warning("License v2: JWT パースに失敗 ({Reason})。ゲスト扱いとします。", result.FailureReason);
        // Example: a first refresh with no stored entitlement and an unknown key id stores the
        // guest fallback and still reports Unverified.
        return (SetGuestEntitlementLocked(), result.IsUnknownKid);
    }

    /// <summary>
    /// Called after the key-set refresh during restore. It decides the stored entitlement, the
    /// restore result, and whether to delete the local session.
    /// </summary>
    private (EntitlementResponse Entitlement, bool IsRestored, bool ShouldClearLocalSession) EvaluateRestoredSessionAfterJwksRefreshLocked()
    {
        var accessToken = _supabaseAuth.CurrentSession?.AccessToken;
        if (string.IsNullOrEmpty(accessToken))
        {
            Log.Information("License v2: JWKS の再取得中にセッションが失われました。ゲストとして継続します。");
            return (SetGuestForMissingSessionLocked(), false, false);
        }

        var result = _jwtParser.Parse(accessToken);
        if (result.Status == JwtParseStatus.Success)
        {
            Log.Information("License v2: JWKS の再取得後にセッションを復元しました。");
            return (SetEntitlementLocked(ApplyDeviceHintsLocked(result.Entitlement!, accessToken)), true, false);
        }

        // Still unknown after refetching keys: guest for now, but the session is kept so a later
        // evaluation can succeed.
        if (result.IsUnknownKid)
        {
            Log.Warning("License v2: JWKS を取り直しても kid が見つかりません ({Reason})。ゲストとして継続しますが、セッションは破棄しません。", result.FailureReason);
            return (SetGuestEntitlementLocked(), false, false);
        }

        // Any other failure means the token itself is bad, so the session is dropped along with
        // the entitlement.
        Log.Warning("License v2: 復元したセッションの JWT が無効 ({Reason})。ローカルセッションを破棄してゲストに戻します。", result.FailureReason);
        return (SetSignedOutGuestEntitlementLocked(), false, true);
    }

    /// <summary>
    /// トークンの kid が手元の JWKS に無い場合に限り、JWKS を取り直す（鍵ローテーションへの対応）。
    /// </summary>
    private async Task RefreshJwksIfUnknownKidAsync(string? accessToken, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }
        // Parses the token a second time only to read its key-id status. Expired or badly signed
        // tokens do not trigger a refetch.
        if (!_jwtParser.Parse(accessToken).IsUnknownKid)
        {
            return;
        }

        Log.Information("License v2: JWKS にトークンの kid がないため取り直します (鍵ローテーションの可能性)。");
        await _jwksProvider.RefreshAsync(ct);
    }

    /// <summary>
    /// 保存済みセッションを SDK に復元させる。
    /// SDK が復元できなかった場合は、保存済みの refresh_token で一度だけ再認証を試みる。
    /// </summary>
    private async Task<AuthSession?> RestoreSessionLocked(CancellationToken ct)
    {
        // 復元前の access_token を控えておき、SDK が再取得したかどうかを記録する
        var previousAccessToken = _supabaseAuth.PeekPersistedSession()?.AccessToken;
        // Stamped before loading so the log can say whether the stored token had already expired
        // when restore began.
        var restoreStartedAt = DateTimeOffset.UtcNow;

        // Loads into the client first. The tokens are snapshotted next because
        // RetrieveSessionAsync may replace or discard the session.
        _supabaseAuth.LoadPersistedSession();

        var loadedSession = _supabaseAuth.CurrentSession;
        var loadedAccessToken = loadedSession?.AccessToken;
        var loadedRefreshToken = loadedSession?.RefreshToken;

        var repaired = await _supabaseAuth.RetrieveSessionAsync(ct);

        AuthSession? loadedFromStorage;
        AuthSession? secondFallbackSession;
        // A usable session from the client wins. The token comparison only chooses what to log: a
        // change means the client refreshed it, and equality means it was reused.
        if (repaired != null && !string.IsNullOrEmpty(repaired.AccessToken))
        {
            if (!string.IsNullOrEmpty(previousAccessToken))
            {
                if (!string.Equals(repaired.AccessToken, previousAccessToken, StringComparison.Ordinal))
                {
                    var priorTokenState = DescribePreviousTokenState(
                        _jwtParser.TryReadExpiry(previousAccessToken),
                        restoreStartedAt);
                    Log.Information(
                        "License v2: SDK が refresh_token で access_token を再取得しました (復元前のトークンは{PreviousState})",
                        priorTokenState);
                }
                else
                {
                    Log.Debug("License v2: 保存済み access_token をそのまま使用しました (更新なし)");
                }
            }
            return repaired;
        }

        // Without both loaded tokens there is nothing to rescue, so the client's result, possibly
        // null, is returned as is.
        if (string.IsNullOrEmpty(loadedAccessToken) || string.IsNullOrEmpty(loadedRefreshToken))
        {
            return repaired;
        }

        // Storage is read again. If the client has already deleted the file, the session is
        // treated as revoked and no rescue refresh is made.
        loadedFromStorage = _supabaseAuth.PeekPersistedSession();
        if (string.IsNullOrEmpty(loadedFromStorage?.AccessToken) ||
            string.IsNullOrEmpty(loadedFromStorage?.RefreshToken))
        {
            Log.Information("License v2: 保存済みセッションの失効が確定しているため救済 refresh を行いません (永続化ファイルが既に削除済み)。");
            return null;
        }

        loadedAccessToken = loadedFromStorage.AccessToken;
        loadedRefreshToken = loadedFromStorage.RefreshToken;

        try
        {
            // A single rescue attempt with the stored tokens. Cancellation propagates, and any
            // other failure means not logged in.
            await _supabaseAuth.RefreshTokenAsync(loadedAccessToken!, loadedRefreshToken!, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: 保存済み refresh_token での再認証に失敗しました。未ログイン扱いにします。");
            return null;
        }

        // The refreshed session is read back from the client, not from the call's return.
        secondFallbackSession = _supabaseAuth.CurrentSession;
        if (secondFallbackSession == null || string.IsNullOrEmpty(secondFallbackSession.AccessToken))
        {
            return null;
        }

        Log.Information("License v2: SDK が破棄したセッションを refresh_token で復帰させました");
        return secondFallbackSession;
    }

    /// <summary>
    /// 保存済み access_token の状態を復元ログ向けに分類する（純粋関数・テスト可能）。
    /// </summary>
    internal static string DescribePreviousTokenState(DateTimeOffset? expiry, DateTimeOffset asOf)
    {
        // Example: a null expiry gives the unknown state, and an expiry exactly equal to asOf
        // counts as expired.
        if (!expiry.HasValue)
        {
            return "期限不明";
        }
        return expiry.Value <= asOf ? "期限切れ" : "有効期限内";
    }

    private EntitlementResponse? UpdateEntitlementsFromCurrentTokenLocked()
    {
        var session = _supabaseAuth.CurrentSession;
        if (string.IsNullOrEmpty(session?.AccessToken))
        {
            return SetGuestForMissingSessionLocked();
        }

        // Goes through the entitlement service rather than the parser, and has no failure branch
        // of its own. Whatever that service returns is adjusted by the device hints and stored.
        var baseEntitlement = _entitlementService.GetEntitlementsFromJwt(session.AccessToken);
        return SetEntitlementLocked(ApplyDeviceHintsLocked(baseEntitlement, session.AccessToken));
    }

    private EntitlementResponse ApplyDeviceHintsLocked(EntitlementResponse entitlement, string? accessToken)
    {
        // Must run first, so that a Registered hint recorded for an older token cannot upgrade
        // this one.
        ExpireLocalDeviceRegistrationHintLocked(accessToken);
        var hinted = ApplyTrialDeviceBlockLocked(ApplyLocalDeviceRegistrationLocked(entitlement));
        // Example: the token says not_registered, there is no hint and no block, and the proof
        // rule is skipped because the status is not authorized. When authorized, with possession
        // attempted but not verified, the result becomes the device-error fallback with the same
        // email.
        if (_accountService != null && _deviceProofAttempted && !_devicePossessionVerified && hinted.DeviceStatus == "authorized")
        {
            var pendingDeviceProof = EntitlementResponse.CreateDeviceErrorFallback();
            pendingDeviceProof.Email = hinted.Email;
            return pendingDeviceProof;
        }
        return hinted;
    }

    /// <summary>
    /// 端末登録リクエスト検証用の PKCE コードベリファイヤを返す。
    /// 認可コードフローでのログイン以前・ログアウト後は null。
    /// </summary>
    public string? GetDeviceRegistrationCodeVerifier() => _deviceRegistrationCodeVerifier;

    private void ExpireLocalDeviceRegistrationHintLocked(string? accessToken)
    {
        // 登録済みの暫定判定は、判定時と異なる access_token を受け取った時点で解除する
        if (_localDeviceRegistration != LocalDeviceRegistrationHint.Registered)
        {
            return;
        }
        // Example: a hint recorded for token A is cleared once token B arrives. Two null tokens
        // compare equal, so the hint survives.
        if (string.Equals(accessToken, _localDeviceRegistrationToken, StringComparison.Ordinal))
        {
            return;
        }
        Log.Information("License v2: 新しいトークンを取得したため、デバイス登録直後の暫定判定を解除します。");
        _localDeviceRegistration = LocalDeviceRegistrationHint.None;
        _localDeviceRegistrationToken = null;
    }

    private EntitlementResponse ApplyLocalDeviceRegistrationLocked(EntitlementResponse entitlement)
    {
        switch (_localDeviceRegistration)
        {
            // Only these two transitions exist. They change DeviceStatus on the passed object
            // itself, and any other status passes through.
            case LocalDeviceRegistrationHint.Registered when entitlement.DeviceStatus == "not_registered":
                entitlement.DeviceStatus = "authorized";
                break;
            case LocalDeviceRegistrationHint.NotRegistered when entitlement.DeviceStatus == "authorized":
                entitlement.DeviceStatus = "not_registered";
                break;
        }
        return entitlement;
    }

    private EntitlementResponse ApplyTrialDeviceBlockLocked(EntitlementResponse entitlement)
    {
        if (!_trialDeviceBlocked)
        {
            return entitlement;
        }
        // Example: a device-error or other status stays as it is. Only authorized and
        // not_registered become trial_blocked.
        if (entitlement.DeviceStatus != "authorized" && entitlement.DeviceStatus != "not_registered")
        {
            return entitlement;
        }

        entitlement.DeviceStatus = "trial_blocked";
        return entitlement;
    }

    private EntitlementResponse SetGuestEntitlementLocked()
        => SetEntitlementLocked(EntitlementResponse.CreateGuestFallback());

    private EntitlementResponse SetSignedOutGuestEntitlementLocked()
        => SetEntitlementLocked(EntitlementResponse.CreateSignedOutGuest());

    private EntitlementResponse SetGuestForMissingSessionLocked()
    {
        bool hasPersistedSession;
        try
        {
            var persistedSession = _supabaseAuth.PeekPersistedSession();
            hasPersistedSession =
                !string.IsNullOrEmpty(persistedSession?.AccessToken) &&
                !string.IsNullOrEmpty(persistedSession.RefreshToken);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: 保存済みセッションを確認できませんでした。権利は不明として扱います。");
            // A storage read failure counts as a session still being present, so the guest
            // fallback is used rather than the signed-out guest.
            hasPersistedSession = true;
        }

        // Tokens present in storage give the guest fallback. An empty or missing store gives the
        // signed-out guest.
        return hasPersistedSession
            ? SetGuestEntitlementLocked()
            : SetSignedOutGuestEntitlementLocked();
    }

    private EntitlementResponse SetEntitlementLocked(EntitlementResponse entitlement)
    {
        // Every direct store cancels a pending downgrade and stops its timer. The newest stored
        // entitlement always wins over a deferred one.
        ClearPendingDowngradeLocked();
        CurrentEntitlement = entitlement;
        return entitlement;
    }

    private void OnEntitlementChanged(EntitlementResponse entitlement)
    {
        // With no dispatcher, or when already on its thread, subscribers run synchronously on the
        // calling thread, and their exceptions reach the caller.
        if (_dispatcher != null && !_dispatcher.CheckAccess())
        {
            // UI スレッドへ通知をマーシャリングする
            _dispatcher.BeginInvoke(() =>
            {
                if (_disposed)
                {
                    return;
                }
                try
                {
                    // Sends the entitlement current at delivery time, not the captured one, so a
                    // later change queued before this callback is not overwritten by an older
                    // value.
                    EntitlementChanged?.Invoke(this, CurrentEntitlement ?? entitlement);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "License v2: エンタイトルメント変更通知 (UI スレッド) で例外が発生しました。");
                }
            });
            return;
        }

        EntitlementChanged?.Invoke(this, entitlement);
    }

    /// <summary>
    /// 認証セッション SDK から認証状態変化を受信したときの通知ハンドラー。
    /// TokenRefreshed・SignedOut・SaveFailed を受け取り、再評価をバックグラウンドの直列キューへ渡す。
    /// </summary>
    private void OnAuthStateChanged(object? sender, AuthStateKind state)
    {
        // Other auth states are ignored. The handler runs on whatever thread the client raises
        // events from, so it only queues work.
        if (state != AuthStateKind.TokenRefreshed
            && state != AuthStateKind.SaveFailed
            && state != AuthStateKind.SignedOut)
        {
            return;
        }

        QueueBackgroundWork(() => ReevaluateFromAuthStateAsync(state));
    }

    /// <summary>
    /// 非同期の状態変更作業を直列キューへ追加する。
    /// </summary>
    private void QueueBackgroundWork(Func<Task> work)
    {
        // Checked outside the lock for a cheap exit, and again inside so nothing is appended once
        // Dispose has started.
        if (_disposed)
        {
            return;
        }

        lock (_backgroundSync)
        {
            if (_disposed)
            {
                return;
            }
            // ContinueWith with no options runs the next item even if the previous one faulted or
            // was cancelled. Unwrap makes the chain wait for the async work itself to finish, not
            // just for it to start.
            _backgroundWork = _backgroundWork
                .ContinueWith(
                    _ => work(),
                    CancellationToken.None,
                    TaskContinuationOptions.None,
                    TaskScheduler.Default)
                .Unwrap();
        }
    }

    /// <summary>
    /// 直列化済みの状態変更作業の終端を返す。
    /// </summary>
    internal Task WaitForPendingBackgroundWorkAsync()
    {
        // Returns the tail at the moment of the call. Work queued afterwards is not included.
        lock (_backgroundSync)
        {
            return _backgroundWork;
        }
    }

    /// <summary>
    /// 認証状態変化を契機に、現在のトークンからエンタイトルメントを再評価し、変化があれば通知する。
    /// </summary>
    private async Task ReevaluateFromAuthStateAsync(AuthStateKind state)
    {
        EntitlementResponse? notify;
        try
        {
            // The first pass does not refresh keys inside the lock. It only reports that a refresh
            // is needed.
            var (entitlement, needsJwksRefresh) = await ReevaluateCurrentTokenAsync(state, isRetryAfterJwksRefresh: false).ConfigureAwait(false);
            notify = entitlement;

            // The retry flag on the second pass stops it from asking for another refresh, so an
            // unknown key id costs at most one refetch per event.
            if (needsJwksRefresh && !_disposed)
            {
                // JWT の kid が手元の JWKS に無いときは鍵を取り直し、その上で再検証する
                var jwksRefreshed = await _jwksProvider.RefreshAsync().ConfigureAwait(false);
                if (jwksRefreshed)
                {
                    (notify, _) = await ReevaluateCurrentTokenAsync(state, isRetryAfterJwksRefresh: true).ConfigureAwait(false);
                }
                else
                {
                    Log.Information("License v2: JWKS を取り直せなかったため、エンタイトルメントは据え置きます。");
                }
            }

            if (notify is not null)
            {
                notify = await EnforceDevicePossessionAsync(notify, _supabaseAuth.CurrentSession?.AccessToken, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (ObjectDisposedException)
        {
            // 解放中のレースは想定内
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: 認証状態変化 ({State}) の再評価で例外が発生しました。", state);
            return;
        }

        RaiseFromBackground(notify);
    }

    /// <summary>
    /// 現在のセッションのアクセストークンを検証し、エンタイトルメントの更新要否を判定する。
    /// kid が JWKS に無い失敗で、まだ再試行でない場合は、エンタイトルメントを変更せずに
    /// JWKS の再取得と再評価を呼び出し元に委ねる。
    /// </summary>
    private async Task<(EntitlementResponse? Notification, bool NeedsJwksRefresh)> ReevaluateCurrentTokenAsync(
        AuthStateKind state,
        bool isRetryAfterJwksRefresh)
    {
        // Waits without cancellation because this runs on the background chain with no caller to
        // cancel it.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return (null, false);
            }

            var accessToken = _supabaseAuth.CurrentSession?.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                // Example: TokenRefreshed with no session keeps the entitlement. Only SignedOut
                // normalizes to the signed-out guest, and even that passes through the downgrade
                // rule and may be deferred.
                if (state == AuthStateKind.SignedOut)
                {
                    Log.Information("License v2: SignedOut を受信しセッションが空であることを確認しました。ゲストへ正規化します。");
                    _authenticationGeneration++;
                    _deviceProofAttempted = false;
                    _devicePossessionVerified = false;
                    return (ApplyReevaluatedEntitlementLocked(EntitlementResponse.CreateSignedOutGuest()), false);
                }

                Log.Debug("License v2: {State} を受信しましたがセッションがありません。エンタイトルメントは据え置きます。", state);
                return (null, false);
            }

            var result = _jwtParser.Parse(accessToken);
            if (result.Status != JwtParseStatus.Success)
            {
                // Unlike restore and explicit refresh, a failed token here never demotes the
                // stored entitlement. It only keeps it or asks for a key refetch.
                if (result.IsUnknownKid && !isRetryAfterJwksRefresh)
                {
                    Log.Warning("License v2: {State} のトークン検証に失敗 ({Reason})。JWKS を取り直して再判定します。", state, result.FailureReason);
                    return (null, true);
                }

                Log.Warning("License v2: {State} のトークン検証に失敗 ({Reason})。エンタイトルメントは据え置きます。", state, result.FailureReason);
                return (null, false);
            }

            if (isRetryAfterJwksRefresh)
            {
                Log.Information("License v2: JWKS の再取得後にトークン検証が通りました ({State})。", state);
            }

            // Device hints are applied before comparison so a hint-driven difference counts as a
            // change.
            var withHints = ApplyDeviceHintsLocked(result.Entitlement!, accessToken);
            return (ApplyReevaluatedEntitlementLocked(withHints), false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 検証済みのエンタイトルメントで現在の状態を置き換える。
    /// 同じ権利なら何もしない。降格であっても、降格保留ゲートが理由を返す間（ジョブ実行中など）は
    /// 適用を保留し、リトライタイマーで再試行する。
    /// </summary>
    private EntitlementResponse? ApplyReevaluatedEntitlementLocked(EntitlementResponse next)
    {
        var current = CurrentEntitlement;
        // Example: pro pending a downgrade to guest, then a token granting pro again. The grants
        // match, so the pending downgrade is cancelled and nothing is raised.
        if (EntitlementComparer.IsSameGrant(current, next))
        {
            if (_pendingDowngrade != null)
            {
                Log.Information("License v2: 権限が元に戻ったため、保留していた降格を取り消します。");
            }
            ClearPendingDowngradeLocked();
            return null;
        }

        // Only downgrades are deferrable. Upgrades and other changes apply immediately.
        if (EntitlementComparer.IsDowngrade(current, next))
        {
            var deferReason = GetDeferReason();
            if (deferReason != null)
            {
                // A newer deferred downgrade replaces the older pending one. Example: with the 60
                // second default, the timer retries every minute until the gate stops returning a
                // reason.
                _pendingDowngrade = next;
                ArmDowngradeRetryTimer();
                Log.Information(
                    "License v2: プラン降格 ({From} → {To}) を検出しましたが、{Reason}のため適用を保留します。",
                    current?.Plan,
                    next.Plan,
                    deferReason);
                return null;
            }
        }

        Log.Information("License v2: エンタイトルメントを更新しました ({From} → {To})", current?.Plan, next.Plan);
        return SetEntitlementLocked(next);
    }

    /// <summary>
    /// 保留していた降格を、降格保留ゲートが理由を返さなくなった時点で適用する。
    /// リトライタイマーから呼ばれる。テストから直接呼び出せるよう internal とする。
    /// </summary>
    internal async Task TryApplyPendingDowngradeAsync()
    {
        EntitlementResponse? notify = null;
        try
        {
            // Runs on the background chain, so it cannot interleave with an auth-event
            // re-evaluation.
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_disposed)
                {
                    return;
                }
                // A pending downgrade is cleared whenever anything is stored directly, which also
                // disarms the timer. This check covers a tick queued just before that.
                if (_pendingDowngrade == null)
                {
                    // 保留が既に解消されていればタイマーを止める
                    DisarmDowngradeRetryTimer();
                    return;
                }
                // The timer is periodic, so returning here leaves it armed for the next tick.
                if (GetDeferReason() != null)
                {
                    // まだ保留理由があるため、次のタイミングで再試行する
                    return;
                }

                // Captured before SetEntitlementLocked clears the pending field and disarms the
                // timer.
                notify = _pendingDowngrade;
                Log.Information("License v2: 保留していたプラン降格を適用しました (plan={Plan})", notify.Plan);
                SetEntitlementLocked(notify);
            }
            finally
            {
                _lock.Release();
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: 保留していた降格の適用で例外が発生しました。");
            return;
        }

        RaiseFromBackground(notify);
    }

    /// <summary>
    /// バックグラウンドから再評価結果の通知を発火する。解放後は発火せず、購読側の例外は記録して握りつぶす。
    /// </summary>
    private void RaiseFromBackground(EntitlementResponse? entitlement)
    {
        // The null check covers callers that had nothing to report. Raising on the background
        // thread goes through the dispatcher when one is set.
        if (entitlement is null || _disposed)
        {
            return;
        }

        try
        {
            OnEntitlementChanged(entitlement);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: エンタイトルメント変更通知の発火で例外が発生しました。");
        }
    }

    /// <summary>
    /// 降格を保留にすべき理由を返す。
    /// ゲートが未接続の場合や判定に失敗した場合は保留にしない（降格を止めない）。
    /// </summary>
    private string? GetDeferReason()
    {
        // With no gate, or a gate that throws, downgrades are never deferred.
        if (_downgradeGate == null)
        {
            return null;
        }
        try
        {
            return _downgradeGate.DeferReason;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2: 降格保留ゲートの判定に失敗しました。保留せずに適用します。");
            return null;
        }
    }

    private void ClearPendingDowngradeLocked()
    {
        _pendingDowngrade = null;
        DisarmDowngradeRetryTimer();
    }

    /// <summary>
    /// Due time and period are equal, so after arming it fires once per interval until disarmed.
    /// </summary>
    private void ArmDowngradeRetryTimer()
        => ChangeDowngradeRetryTimer(_downgradeRetryInterval, _downgradeRetryInterval);

    private void DisarmDowngradeRetryTimer()
        => ChangeDowngradeRetryTimer(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);

    private void ChangeDowngradeRetryTimer(TimeSpan dueTime, TimeSpan period)
    {
        try
        {
            // Change throws once the timer is disposed. This can happen when Dispose races a store
            // or a tick, and the exception is ignored.
            _downgradeRetryTimer.Change(dueTime, period);
        }
        catch (ObjectDisposedException)
        {
            // 解放済みのレースは想定内
        }
    }
}
