/*
 * Maintains one OAuth session against a Supabase Auth server. Tokens enter through SetSessionAsync
 * or the persisted store, and every refresh path (explicit calls, startup retrieval and a one-shot
 * timer) goes through RefreshInternalAsync, which merges concurrent requests for the same refresh
 * token into one ExecuteRefreshAsync task. The current session, generation, in-flight task,
 * failure count and timer are all read and written under _stateLock. A generation number is
 * captured before each refresh and checked again before its result is stored, so results arriving
 * after sign-out, a new SetSessionAsync or Dispose are dropped. A successful refresh persists the
 * new session, re-arms the timer RefreshLeadTime before expiry and raises AuthStateChanged, while
 * a failed timer refresh re-arms it with exponential backoff.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Jwk;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Newtonsoft.Json.Linq;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License;

/// <summary>
/// License v2 の認証クライアント — Supabase Auth の OAuth 2.1 public client 構成。
///
/// 設計上の決定事項:
///   - 使うエンドポイントは <c>/auth/v1/oauth/authorize</c>・<c>/auth/v1/oauth/token</c>・
///     <c>/auth/v1/logout</c> のみ。管理者エンドポイントには一切触れない。
///   - 全リクエストに <c>apikey</c> ヘッダー（publishable key）を付ける。ログアウトは POST /
///     <c>Authorization: Bearer</c> + <c>apikey</c>。
///   - client_id は JWT に含まれない独立配信値 — 呼び出し側（DI 配線）が渡す。
///
/// <para>セッション永続化・世代カウンタによる競合排除・指数バックオフ付きの
/// バックグラウンドリフレッシュ・refresh_token 省略時に過去トークンを保持するセマンティクスを持つ。</para>
/// </summary>
public sealed class OAuthSessionClient : ISupabaseAuthClient, IDisposable
{
    /// <summary>
    /// Bounds for the retry delay after failed timer refreshes; ComputeBackoff starts at the first
    /// value, doubles it on each failure and clamps at the second.
    /// </summary>
    private static readonly TimeSpan MinRefreshBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxRefreshBackoff = TimeSpan.FromMinutes(10);

    /// <summary>
    /// アクセストークンの自動リフレッシュは <b>有効期限の何分前に発火するか</b>。
    /// 期限ちょうどに設定するとサーバー時計とのスキューやタイマー粒度の差で
    /// 期限切れ直後の拒否を受けうるため、必ず短い残余寿命を持たせる。
    /// </summary>
    private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// 「確定した拒否」に分類する OAuth エラーコードの固定リスト。
    /// <c>invalid_grant</c>（リフレッシュトークン自体が無効・失効済）だけを確定的な拒否として扱う。
    /// 判定は完全一致（<see cref="StringComparer.Ordinal"/>）で行い、部分一致からは推測しない。
    /// それ以外のエラーはセッションを破棄せず、一時的な失敗として扱う。
    /// </summary>
    private static readonly HashSet<string> DefiniteRejectionErrorCodes =
        new(StringComparer.Ordinal) { "invalid_grant" };

    /// <summary>
    /// The logout URL and key are kept because SignOutAsync builds its request by hand on
    /// _httpClient, outside the OidcClient pipeline, and sets the apikey header itself.
    /// </summary>
    private readonly string _logoutEndpoint;
    private readonly string _supabasePublishableKey;
    private readonly ISessionPersistence _persistence;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used here only for token refreshes; it is configured with explicit endpoints and sends
    /// through _backchannelHandler.
    /// </summary>
    private readonly OidcClient _oidcClient;
    private readonly ApiKeyHandler _backchannelHandler;

    /// <summary>
    /// Guards _currentSession, _generation, the in-flight refresh slot, _refreshFailureCount,
    /// _refreshTimer and _disposed. Monitor locks are reentrant, so helpers such as
    /// DisarmRefreshTimer can lock again while their caller already holds this lock.
    /// </summary>
    private readonly object _stateLock = new();
    private AuthSession? _currentSession;

    /// <summary>
    /// セッション世代。<see cref="SetSessionAsync"/>（ログイン）および
    /// <see cref="SignOutAsync"/>/<see cref="ClearLocalSession"/>/<see cref="Dispose"/>
    /// （ログアウト）で「前の認証世代は終わった」ことを明示したときだけインクリメントする
    /// （ログアウト <b>後の</b> 飛行中 refresh の結果の採用はこれで防ぐ）。
    ///
    /// リフレッシュ自体は <b>世代を進めない</b>。
    ///
    /// <c>_stateLock</c> 内でだけ読み書きするので Interlocked 不要。
    /// </summary>
    private int _generation;

    /// <summary>
    /// 進行中の 1 件のリフレッシュ試行。refresh token rotation のもとで同じ refresh_token を
    /// 複数並走させると後発が再生（replay）扱いになりうるため、同じ refresh_token の要求は
    /// 1 本の共有タスクに合流させる。
    /// </summary>
    private Task<AuthSession?>? _inFlightRefresh;
    /// <summary>
    /// The refresh token the in-flight task was started with. A request is merged only when it
    /// passes this same string, so a caller holding a different token starts its own task.
    /// </summary>
    private string? _inFlightRefreshToken;

    /// <summary>
    /// 自動リフレッシュの連続失敗回数。タイマー再設定のたびに 0、失敗のたびにインクリメントし、
    /// 再スケジュール時のバックオフ計算に使う。
    /// </summary>
    private int _refreshFailureCount;

    /// <summary>
    /// A single reusable one-shot timer. Every Change call passes an infinite period, so each tick
    /// runs one refresh, and a further tick happens only when a success or failure path re-arms it.
    /// Only Dispose sets it to null.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;

    /// <summary>
    /// 現在のセッション（なければ null）。読み取りは常にロック下。
    /// </summary>
    public AuthSession? CurrentSession
    {
        // Returns the reference held at the moment of the read; the code here stores new
        // AuthSession objects instead of editing the stored one.
        get { lock (_stateLock) return _currentSession; }
    }

    /// <summary>
    /// Raised with SignedIn, SignedOut or TokenRefreshed through RaiseAuthStateChanged, which logs
    /// and swallows handler exceptions.
    /// </summary>
    public event EventHandler<AuthStateKind>? AuthStateChanged;

    /// <summary>
    /// <paramref name="oauthClientId"/> は OAuth クライアント ID（public クライアント = 秘密鍵
    /// を持たないネイティブアプリ用）。
    /// JWT に含まれない独立配信値なので、ハードコードせず呼び出し側（DI 配線）が渡す。
    /// </summary>
    public OAuthSessionClient(string supabaseUrl, string supabasePublishableKey, string oauthClientId, ISessionPersistence persistence)
    {
        if (string.IsNullOrWhiteSpace(supabaseUrl)) throw new ArgumentException("supabaseUrl は必須です", nameof(supabaseUrl));
        if (string.IsNullOrWhiteSpace(supabasePublishableKey)) throw new ArgumentException("supabasePublishableKey は必須です", nameof(supabasePublishableKey));
        if (string.IsNullOrWhiteSpace(oauthClientId)) throw new ArgumentException("oauthClientId は必須です", nameof(oauthClientId));
        _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));

        // Trailing slashes are trimmed so each endpoint path joins with exactly one slash; a base
        // ending in "/" would otherwise produce "//auth/v1/...".
        var baseUrl = supabaseUrl.TrimEnd('/');
        var tokenEndpoint = $"{baseUrl}/auth/v1/oauth/token";
        var authorizeEndpoint = $"{baseUrl}/auth/v1/oauth/authorize";
        _logoutEndpoint = $"{baseUrl}/auth/v1/logout";
        _supabasePublishableKey = supabasePublishableKey;

        // OidcClient 経由の全リクエストに apikey ヘッダーを付ける。
        _backchannelHandler = new ApiKeyHandler(supabasePublishableKey);

        // ログアウト等の単発リクエスト用。OidcClient が使うのは
        // OidcClientOptions.BackchannelHandler で渡す別のハンドラーなので相互干渉はない。
        _httpClient = new HttpClient();

        // discovery ドキュメントの自動取得は使わず、エンドポイントを直接与える。
        var options = new OidcClientOptions
        {
            ProviderInformation = new ProviderInformation
            {
                IssuerName = baseUrl,
                AuthorizeEndpoint = authorizeEndpoint,
                TokenEndpoint = tokenEndpoint,
                // 手動構築時に KeySet 未設定だと例外になる版があるため、空の KeySet を明示する
                // （署名検証はクライアント側では行わず、サーバー側に任せる）。
                KeySet = new JsonWebKeySet(),
                // public client なのでクライアント認証は行わない（client_secret_* を使わない）。
                TokenEndPointAuthenticationMethods = new[] { "none" },
            },

            ClientId = oauthClientId,

            Scope = string.Empty,
            LoadProfile = false,
            RefreshDiscoveryDocumentForLogin = false,
            DisablePushedAuthorization = true,

            BackchannelHandler = _backchannelHandler,
        };

        _oidcClient = new OidcClient(options);

        // Created dormant, with an infinite due time and period. Nothing fires until
        // ArmRefreshTimer sets a due time after a session is accepted, retrieved or refreshed.
        _refreshTimer = new System.Threading.Timer(OnRefreshTimerTick, null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
    }

    // ── 永続化済みセッションの読込・取得 ──────────────────

    /// <summary>
    /// 起動時に保存済みセッションをメモリへ復元する（<see cref="ISupabaseAuthClient"/>）。
    /// </summary>
    public void LoadPersistedSession()
    {
        // Read outside the lock, then swapped in. The generation is not advanced and no timer is
        // armed, so no background refresh runs until a later call arms it.
        var loaded = _persistence.LoadSession();
        lock (_stateLock)
        {
            _currentSession = loaded;
        }
    }

    /// <summary>
    /// 前回の保存済みセッションを、ネットワークアクセスもトークンの検証もなしに取り出す。
    /// メモリ上の現在セッションは変更しない。
    /// </summary>
    public AuthSession? PeekPersistedSession()
    {
        return _persistence.LoadSession();
    }

    /// <summary>
    /// アプリ起動時に保存済みセッションを復元する（<see cref="ISupabaseAuthClient"/>）。
    /// 有効期限内のセッションはそのまま使い、期限切れならリフレッシュする。
    /// </summary>
    public async Task<AuthSession?> RetrieveSessionAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        AuthSession? session;
        int capturedGeneration;
        // Session and generation are read in one lock section so the generation passed on belongs
        // to this session. If sign-out or SetSessionAsync intervenes, the refresh result is
        // dropped and null comes back.
        lock (_stateLock)
        {
            session = _currentSession;
            capturedGeneration = _generation;
        }
        // If either token is missing, the session counts as signed out, and no network call is
        // made.
        if (session is null || string.IsNullOrEmpty(session.AccessToken) || string.IsNullOrEmpty(session.RefreshToken))
        {
            return null;
        }

        // 保存済み ExpiresAt と、読めればアクセストークン自体の JWT exp の両方が未来なら
        // リフレッシュせずに使う。JWT exp が読めない場合は保存済み ExpiresAt だけで判定する。
        var nowUtcBeforeApi = DateTime.UtcNow;
        var jwtExp = TryReadExpiry(session.AccessToken);
        // No lead time is applied here. A session expiring in two minutes is returned as is;
        // ArmRefreshTimer then clamps the negative delay (2 − 5 minutes) to zero, so a background
        // refresh starts at once.
        if (session.ExpiresAt > nowUtcBeforeApi && (jwtExp is null || jwtExp.Value > nowUtcBeforeApi))
        {
            ArmRefreshTimer(session, capturedGeneration);
            return session;
        }

        try
        {
            // May return null without an error when the generation moved during the refresh.
            return await RefreshInternalAsync(session.RefreshToken, capturedGeneration, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch, so it is neither logged as a
            // failure nor allowed to clear the in-memory session.
            throw;
        }
        catch (AuthException ex) when (ex.ErrorCode == AuthErrorCode.SessionRevoked)
        {
            // リフレッシュトークンの失効が確定した。セッションは破棄済みなので未ログインとして返す。
            Log.Information(ex, "License v2 (OAuth): 保存済みセッションの失効が確定しました (再ログインが必要です)。");
            return null;
        }
        catch (Exception ex)
        {
            // 一時的な障害（ネットワーク断等）とセッションの失効を区別する。
            // 保存済みセッションは失効したとは限らないため削除しない（次回起動でリトライ可能）。
            Log.Warning(ex, "License v2 (OAuth): 保存済みセッションのリフレッシュに失敗しました (一時的な障害の可能性)。");
            // Only the in-memory copy and the timer are cleared. The persisted session stays for
            // the next LoadPersistedSession, and the generation is left unchanged.
            ClearInMemorySessionOnly();
            return null;
        }
    }

    // ── 認証操作 ────────

    /// <summary>
    /// 既存のセッション（アクセストークン/リフレッシュトークン）を注入する（<see cref="ISupabaseAuthClient"/>）。
    /// いずれか一方でも欠けている場合は受け入れない（両方揃っている場合のみ採用する）。
    /// 採用したセッションは永続化し、新しい世代として自動リフレッシュを予約する。
    /// </summary>
    public Task<AuthSession> SetSessionAsync(string accessToken, string refreshToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (string.IsNullOrEmpty(accessToken))
        {
            throw new ArgumentException("accessToken は null / 空文字を許容しません", nameof(accessToken));
        }

        if (string.IsNullOrEmpty(refreshToken))
        {
            throw new ArgumentException("refreshToken は null / 空文字を許容しません", nameof(refreshToken));
        }

        // ExpiresAt comes from the JWT exp. An unreadable token gets the current time, which makes
        // ArmRefreshTimer schedule an immediate refresh.
        var session = new AuthSession
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = ReadExpiryOrDefault(accessToken),
            CreatedAt = DateTime.UtcNow,
        };

        int generation;
        lock (_stateLock)
        {
            // Saved inside the same lock and before the generation increment. If SaveSession
            // throws, neither the generation nor the in-memory session changes, and the exception
            // is thrown synchronously from this non-async method rather than through the returned
            // task.
            _persistence.SaveSession(session);
            // 新規セッションの確定と同じロック区間で世代を進め、前世代のリフレッシュ結果を無効化する。
            _generation++;
            generation = _generation;
            _currentSession = session;
        }

        // Armed outside the lock with the generation captured inside it. If another login or
        // logout has advanced the generation by then, ArmRefreshTimer does nothing.
        ArmRefreshTimer(session, generation);
        RaiseAuthStateChanged(AuthStateKind.SignedIn);
        return Task.FromResult(session);
    }

    /// <summary>
    /// 現在のセッションをリフレッシュして返す（<see cref="ISupabaseAuthClient"/>）。
    /// </summary>
    public async Task<AuthSession?> RefreshSessionAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        AuthSession? currentSession;
        int capturedGeneration;
        lock (_stateLock)
        {
            currentSession = _currentSession;
            capturedGeneration = _generation;
        }

        // Returns null without a request only when there is no session or no refresh token; an
        // expired access token is no obstacle.
        if (currentSession is null || string.IsNullOrEmpty(currentSession.RefreshToken))
        {
            return null;
        }

        return await RefreshInternalAsync(currentSession.RefreshToken, capturedGeneration, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 指定したリフレッシュトークンで現在の世代のセッションを明示的にリフレッシュする
    /// （<see cref="ISupabaseAuthClient"/>）。<paramref name="accessToken"/> は使わない。
    /// </summary>
    public async Task RefreshTokenAsync(string accessToken, string refreshToken, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        int generation;
        lock (_stateLock)
        {
            // The result is checked only against this generation, not against the current
            // session's token, so a success replaces whatever session is current.
            generation = _generation;
        }

        await RefreshInternalAsync(refreshToken, generation, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 現プロセス内と永続化済みのセッションを破棄する。リフレッシュトークンのサーバー側取り消しは行わない。
    /// </summary>
    public void ClearLocalSession()
    {
        // DiscardSession advances the generation, so results of refreshes already in flight are
        // dropped. SignedOut is raised even when no session existed.
        DiscardSession();
        RaiseAuthStateChanged(AuthStateKind.SignedOut);
    }

    /// <summary>
    /// サーバーへログアウトを通知し、ローカルのセッションを必ず破棄する。
    /// 送信失敗・キャンセルの場合でも破棄を実行してからタスクを完了させる。
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        AuthSession? session;
        lock (_stateLock)
        {
            // Only the session is captured. The logout request uses the token read here, while
            // ClearLocalSession later discards whatever session is current at that point.
            session = _currentSession;
        }

        Exception? httpFailure = null;

        try
        {
            // Cancellation here still runs the finally block, so the local session is cleared
            // first and OperationCanceledException propagates afterwards.
            ct.ThrowIfCancellationRequested();

            if (session is not null && !string.IsNullOrEmpty(session.AccessToken))
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, _logoutEndpoint + "?scope=local");
                    // Added per request because _httpClient has no ApiKeyHandler in its pipeline.
                    request.Headers.Add("apikey", _supabasePublishableKey);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

                    using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                    // Failures are recorded and thrown only after the finally block. The caller
                    // therefore gets ServerError for a non-success status, or NetworkError for a
                    // send failure, only after local state is already gone.
                    if (!response.IsSuccessStatusCode)
                    {
                        httpFailure = new AuthException(AuthErrorCode.ServerError, "ログアウトに失敗しました。もう一度お試しください。");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates unwrapped instead of being turned into NetworkError.
                    throw;
                }
                catch (Exception ex)
                {
                    httpFailure = new AuthException(AuthErrorCode.NetworkError, "ログアウトに失敗しました。もう一度お試しください。", ex);
                }
            }
        }
        finally
        {
            // ネットワーク失敗・キャンセルでもローカル破棄は必ず行う。
            ClearLocalSession();
        }

        if (httpFailure is not null)
        {
            throw httpFailure;
        }
    }

    public void Dispose()
    {
        lock (_stateLock)
        {
            // A repeated Dispose returns here, so the clients below are disposed once.
            if (_disposed) return;
            _disposed = true;
            // Makes ExecuteRefreshAsync's generation check fail in addition to its _disposed
            // check. RefreshInternalAsync, ArmRefreshTimer and DisarmRefreshTimer test _disposed
            // directly.
            _generation++; // 以降に完了したリフレッシュ結果の採用を確実に遮断する。
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }

        _httpClient.Dispose();
        // DelegatingHandler disposes its inner handler, so the HttpClientHandler created in
        // ApiKeyHandler goes with it.
        _backchannelHandler.Dispose();
    }

    /// <summary>
    /// Set once, under _stateLock, by Dispose; every refresh and timer path reads it under the same
    /// lock.
    /// </summary>
    private bool _disposed;

    // ── 内部実装 ──────────────────────────────────────────

    /// <summary>
    /// 合流付きリフレッシュ。<paramref name="capturedGeneration"/> は呼び出し元が
    /// CurrentSession を読んだ時点でスナップショットした世代で、既に世代が進んでいれば要求を送らない。
    /// 同じ refresh_token の要求が進行中なら新規リクエストを発行せず、その 1 本に合流させる。
    /// </summary>
    internal Task<AuthSession?> RefreshInternalAsync(string refreshToken, int capturedGeneration, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // 合流判定と新規タスクの登録を同じロック区間で行い、
        // 同じ refresh_token に対する重複リフレッシュが並走する窓を作らない。
        Task<AuthSession?> sharedOrNewTask;
        lock (_stateLock)
        {
            // A disposed client or a stale generation yields a completed null task rather than an
            // exception, so callers see the same result as "no session".
            if (_disposed) return Task.FromResult<AuthSession?>(null);

            if (_generation != capturedGeneration)
            {
                Log.Information("License v2 (OAuth): リフレッシュ開始前に世代が進んでいたため要求を送らずに諦めました (ログアウト/新しいセッションと競合)。");
                return Task.FromResult<AuthSession?>(null);
            }

            // Example: the timer and RefreshSessionAsync both read token R1. The second call
            // receives the first call's task, and both observe the same session or the same
            // exception.
            if (_inFlightRefresh is not null && _inFlightRefreshToken == refreshToken)
            {
                sharedOrNewTask = _inFlightRefresh;
            }
            else
            {
                // ExecuteRefreshAsync runs synchronously up to its first incomplete await while
                // this lock is held. Because the lock is reentrant, its own lock sections still
                // enter on this thread if it completes synchronously.
                var task = ExecuteRefreshAsync(refreshToken, capturedGeneration);
                _inFlightRefresh = task;
                _inFlightRefreshToken = refreshToken;

                // タスク自身の完了で共有スロットを解放する（後続のタスクに置き換わっていれば触らない）。
                _ = task.ContinueWith(
                    static (completed, state) =>
                    {
                        var (self, refreshTask) = ((OAuthSessionClient, Task<AuthSession?>))state!;
                        lock (self._stateLock)
                        {
                            if (ReferenceEquals(self._inFlightRefresh, refreshTask))
                            {
                                self._inFlightRefresh = null;
                                self._inFlightRefreshToken = null;
                            }
                        }
                    },
                    (this, task),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                sharedOrNewTask = task;
            }
        }

        // 呼び出し側のキャンセルでは <b>待機のキャンセルだけ</b>行い、共有タスク自身は中断しない。
        return ct.CanBeCanceled ? AwaitWithCancellation(sharedOrNewTask, ct) : sharedOrNewTask;
    }

    /// <summary>
    /// 共有タスクを中断せずに、呼び出し側の待機だけをキャンセル可能にする。
    /// </summary>
    private static async Task<AuthSession?> AwaitWithCancellation(Task<AuthSession?> sharedTask, CancellationToken ct)
        => await sharedTask.WaitAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// 実際のリフレッシュ要求を 1 回だけ発行し、結果のセッションをロック下で
    /// 世代照合してから採用/破棄する。
    /// </summary>
    private async Task<AuthSession?> ExecuteRefreshAsync(string refreshToken, int capturedGeneration)
    {
        RefreshTokenResult result;
        try
        {
            // Called without a cancellation token, so no caller can cancel the request once it has
            // started. Any exception thrown here, such as a network failure, is wrapped as
            // RefreshFailed, which the timer path retries with backoff.
            result = await _oidcClient.RefreshTokenAsync(refreshToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // HTTP 送信・JSON 解析など通信系の例外（サーバー拒否以外の一時的な障害）
            throw new AuthException(AuthErrorCode.RefreshFailed, "トークンの更新に失敗しました。再度ログインしてください。", ex);
        }

        // Only an exact invalid_grant becomes SessionRevoked and discards the session. Any other
        // OAuth error becomes RefreshFailed and keeps the session.
        if (result.IsError)
        {
            // OAuth エラーコードの完全一致判定
            if (IsDefiniteRejection(result.Error))
            {
                // 要求時と同じ世代のときだけ破棄する（ログアウト後に届いた結果で新しいセッションを消さない）。
                if (DiscardSessionIfGenerationMatches(capturedGeneration))
                {
                    RaiseAuthStateChanged(AuthStateKind.SignedOut);
                }

                // Thrown whether or not a discard happened, so callers see SessionRevoked for
                // invalid_grant even when a newer generation was left in place.
                throw new AuthException(AuthErrorCode.SessionRevoked, "セッションの有効期限が切れました。再度ログインしてください。");
            }

            throw new AuthException(AuthErrorCode.RefreshFailed, "トークンの更新に失敗しました。再度ログインしてください。");
        }

        // レスポンスに refresh_token が含まれない（空の）場合は、過去のリフレッシュトークンを保持する。
        var currentSession = string.IsNullOrEmpty(result.RefreshToken)
            ? new AuthSession
            {
                AccessToken = result.AccessToken,
                RefreshToken = refreshToken,
                ExpiresAt = result.AccessTokenExpiration.UtcDateTime,
                CreatedAt = DateTime.UtcNow,
            }
            : new AuthSession
            {
                AccessToken = result.AccessToken,
                RefreshToken = result.RefreshToken!,
                ExpiresAt = result.AccessTokenExpiration.UtcDateTime,
                CreatedAt = DateTime.UtcNow,
            };

        lock (_stateLock)
        {
            // The generation check and the store share one lock section, so sign-out cannot slip
            // between them. A result for an old generation returns null and leaves memory and
            // storage untouched.
            if (_disposed || _generation != capturedGeneration)
            {
                Log.Information("License v2 (OAuth): リフレッシュ結果を破棄しました (ログアウト/新しいセッションと競合)。");
                return null;
            }

            _currentSession = currentSession;
            try
            {
                // A persistence failure only logs, which leaves the in-memory session newer than
                // the stored one until a later save.
                _persistence.SaveSession(currentSession);
            }
            catch (Exception ex)
            {
                // 採用したメモリ上のセッションを優先し、ログだけ残して呼び出し元には例外を返さない。
                Log.Warning(ex, "License v2 (OAuth): リフレッシュ後の永続化に失敗しました。メモリ上のセッションで動作を継続します。");
            }
        }

        Log.Information("License v2 (OAuth): トークンを更新しました (有効期限 {ExpiresAt:yyyy-MM-dd HH:mm:ss} UTC)。", currentSession.ExpiresAt);
        // ArmRefreshTimer resets _refreshFailureCount, so a success after several backoffs
        // restarts the next failure sequence at 30 seconds.
        ArmRefreshTimer(currentSession, capturedGeneration);
        RaiseAuthStateChanged(AuthStateKind.TokenRefreshed);
        return currentSession;
    }

    /// <summary>
    /// OAuth レスポンスの <c>error</c> フィールドが確定的な拒否コードのときだけ
    /// <see cref="AuthErrorCode.SessionRevoked"/> へ分類するための<b>完全一致</b>判定。
    /// </summary>
    private static bool IsDefiniteRejection(string? error)
        => !string.IsNullOrEmpty(error) && DefiniteRejectionErrorCodes.Contains(error);

    /// <summary>
    /// Unconditional discard used by ClearLocalSession and, through it, by SignOutAsync. The
    /// generation advances even with no session, so any refresh started earlier is dropped.
    /// </summary>
    private void DiscardSession()
    {
        lock (_stateLock)
        {
            _generation++;
            _currentSession = null;
            DisarmRefreshTimer();
            _persistence.DestroySession();
        }
    }

    /// <summary>
    /// 世代が <paramref name="capturedGeneration"/> のままのときだけ、メモリ上と永続化済みの
    /// セッションを同じロック区間で破棄し、世代を進める。破棄した場合は true。
    /// </summary>
    private bool DiscardSessionIfGenerationMatches(int capturedGeneration)
    {
        // Conditional variant for refresh rejections. It returns false when disposed or when a
        // logout or new login already advanced the generation, so a late invalid_grant cannot
        // erase a newer session.
        lock (_stateLock)
        {
            if (_disposed || _generation != capturedGeneration) return false;
            _generation++;
            _currentSession = null;
            DisarmRefreshTimer();
            _persistence.DestroySession();
            return true;
        }
    }

    /// <summary>
    /// Unlike DiscardSession, this leaves the generation and persisted storage alone, so an
    /// in-flight refresh of the same generation can still store its result afterwards.
    /// </summary>
    private void ClearInMemorySessionOnly()
    {
        lock (_stateLock)
        {
            _currentSession = null;
            DisarmRefreshTimer();
        }
    }

    /// <summary>
    /// 期限の <see cref="RefreshLeadTime"/> 前にバックグラウンドリフレッシュを 1 件予約する。
    /// 指定世代が現在の世代と一致しない（ログアウト・新しいセッション後）場合は予約しない。
    /// 指定世代は呼び出し側がロック下で読んだ値を渡す。
    /// </summary>
    private void ArmRefreshTimer(AuthSession session, int expectedGeneration)
    {
        lock (_stateLock)
        {
            // A stale or disposed arm returns before touching the failure count or the timer.
            if (_disposed || _generation != expectedGeneration) return;

            // 世代照合済みの経路でだけ失敗回数をリセットする。
            _refreshFailureCount = 0;

            // 期限ぎりぎりではなく RefreshLeadTime 前に発火させ、
            // サーバー応答までの遅延があっても access_token が期限切れにならないようにする。
            var remaining = session.ExpiresAt - DateTime.UtcNow - RefreshLeadTime;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            var timer = _refreshTimer;
            if (timer is null) return;
            timer.Change(remaining, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// 予約済みのバックグラウンドリフレッシュを停止する。
    /// 破棄後のタイマーには触れない。
    /// </summary>
    private void DisarmRefreshTimer()
    {
        lock (_stateLock)
        {
            if (_disposed) return;
            var timer = _refreshTimer;
            if (timer is null) return;
            timer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// タイマー発火時にバックグラウンドリフレッシュを 1 件実行する。
    /// </summary>
    private void OnRefreshTimerTick(object? state)
    {
        // The timer callback is synchronous, so the returned task is discarded.
        // RunTimerRefreshAsync catches its own refresh exceptions.
        RunTimerRefreshAsync();
    }

    /// <summary>
    /// タイマー発火時のリフレッシュ本体（<see cref="OnRefreshTimerTick"/> 参照）。
    /// 失効が確定した場合は再試行せず、それ以外の失敗では指数バックオフで再予約する。
    /// </summary>
    internal async Task RunTimerRefreshAsync()
    {
        AuthSession? session;
        int capturedGeneration;

        // ロック内では読み取りだけを行い、リフレッシュの前に必ずロックを抜ける。
        lock (_stateLock)
        {
            if (_disposed) return;
            session = _currentSession;
            capturedGeneration = _generation;
        }

        // Without a session, nothing is refreshed or rescheduled, and the timer stays idle.
        if (session is null || string.IsNullOrEmpty(session.RefreshToken)) return;

        try
        {
            // A null result (the generation advanced) completes without an exception, so the timer
            // is not re-armed.
            await RefreshInternalAsync(session.RefreshToken, capturedGeneration, CancellationToken.None).ConfigureAwait(false);
        }
        catch (AuthException ex) when (ex.ErrorCode == AuthErrorCode.SessionRevoked)
        {
            // The discard already happened if the generation still matched, and the timer was
            // disarmed there, so nothing is rescheduled.
            Log.Information(ex, "License v2 (OAuth): 自動トークン更新でセッション失効が確定しました (再試行しません)。");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2 (OAuth): 自動トークン更新に失敗しました。再試行します。");
            lock (_stateLock)
            {
                // Rechecked under the lock, so the timer reschedules only for the same generation
                // with a session still present. Example: a third consecutive failure waits 120
                // seconds. Change is called directly so the count is not reset as ArmRefreshTimer
                // would do.
                if (_disposed || _generation != capturedGeneration || _currentSession is null) return;
                _refreshFailureCount++;
                var backoff = ComputeBackoff(_refreshFailureCount);
                _refreshTimer?.Change(backoff, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// 失敗が連続するほど指数的に伸ばしつつ上限を設ける。
    /// 失敗回数 1 回なら 30 秒後に再試行、以降 60 → 120 秒 … と 10 分を上限にする。
    /// </summary>
    private static TimeSpan ComputeBackoff(int failureCount)
    {
        // Trace: a count of 1 gives exponent 0 and 30 s; 4 gives 30·8 = 240 s; 6 gives 960 s,
        // capped to 600 s. Math.Max makes a count of 0 also give 30 s.
        var exponent = Math.Max(0, failureCount - 1);
        var seconds = Math.Min(MinRefreshBackoff.TotalSeconds * Math.Pow(2, exponent), MaxRefreshBackoff.TotalSeconds);
        return TimeSpan.FromSeconds(seconds);
    }

    private void RaiseAuthStateChanged(AuthStateKind state)
    {
        // 購読側の例外でこの処理が中断されないよう、捕捉してログに記録するだけにとどめる。
        try
        {
            // Handlers run synchronously on the raising thread, which may be a timer thread or the
            // thread that completed the refresh.
            AuthStateChanged?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License v2 (OAuth): 認証状態変化 ({State}) の通知で例外が発生しました。", state);
        }
    }

    /// <summary>
    /// <paramref name="accessToken"/> の JWT ペイロードからの <c>exp</c> 読み取り。
    /// 読めなければ現在時刻（期限切れ扱い）を返す。
    /// </summary>
    private static DateTime ReadExpiryOrDefault(string accessToken)
        => TryReadExpiry(accessToken) ?? DateTime.UtcNow;

    /// <summary>
    /// <paramref name="accessToken"/> の JWT ペイロードから <c>exp</c> を読む。
    /// 読めなかった場合は null を返す。</summary>
    private static DateTime? TryReadExpiry(string accessToken)
    {
        try
        {
            // Only the payload segment is decoded, and the signature is not checked. A wrong
            // segment count, bad base64, invalid JSON, or a missing or non-numeric exp all end as
            // null.
            var parts = accessToken.Split('.');
            if (parts.Length != 3) return null;
            var json = Base64UrlDecode(parts[1]);
            var payload = JObject.Parse(Encoding.UTF8.GetString(json));
            var exp = payload["exp"]?.Value<long?>();
            // exp is in Unix seconds and is converted to a UTC DateTime.
            return exp.HasValue ? DateTimeOffset.FromUnixTimeSeconds(exp.Value).UtcDateTime : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>RFC 4648 §5（URL 安全な base64 — <c>-_</c> 区切り・パディング省略可）の復号。</summary>
    private static byte[] Base64UrlDecode(string base64Url)
    {
        // Example: a length of 10 (10 % 4 = 2) gets "==", and a length of 11 gets "=". A remainder
        // of 1 gets no padding, so Convert.FromBase64String throws, which TryReadExpiry turns into
        // null.
        var padded = base64Url.Replace('-', '+').Replace('_', '/');
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// HTTP リクエストに Supabase の <c>apikey</c> ヘッダーを付けて送る
    /// （OidcClient 経由の全リクエストに適用）。
    /// </summary>
    private sealed class ApiKeyHandler : DelegatingHandler
    {
        private readonly string _apiKey;

        /// <summary>
        /// Each instance creates and owns its own HttpClientHandler as the inner handler.
        /// </summary>
        public ApiKeyHandler(string apiKey)
            : base(new HttpClientHandler())
        {
            _apiKey = apiKey;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // An existing apikey header is kept, so a request that already carries one does not
            // get a second.
            if (!request.Headers.Contains("apikey"))
            {
                request.Headers.Add("apikey", _apiKey);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }

    // ── テストから参照するだけの内部状態（本番の挙動には影響しない） ──
    internal int CurrentGenerationForTesting
    {
        get
        {
            lock (_stateLock) return _generation;
        }
    }

    internal int RefreshFailureCountForTesting
    {
        get
        {
            lock (_stateLock) return _refreshFailureCount;
        }
    }
}
