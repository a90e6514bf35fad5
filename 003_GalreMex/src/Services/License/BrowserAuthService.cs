/*
 * Runs an interactive OAuth authorization-code login against a Supabase auth server: it opens the
 * system browser and catches the redirect on a local HttpListener. AuthenticateAsync binds the
 * first free candidate port and builds static OidcClient options whose redirect URI carries that
 * port. OidcClient then drives the flow through LoopbackBrowser, which opens the browser and waits
 * for the callback request, and ApiKeyHandler, which adds the apikey header to backchannel calls,
 * records transport failures and captures the code_verifier sent in the code exchange.
 * ClassifyLoginError maps failures to AuthException codes. A finally block stops the listener and
 * drains its pending wait before the handler is disposed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using GalreMex.Services.License.Models;
using Serilog;

namespace GalreMex.Services.License;

/// <summary>
/// システムブラウザと HttpListener を使った Supabase OAuth 認可コードフロー (PKCE + S256)。
/// Duende.IdentityModel.OidcClient ライブラリで PKCE・state・token 交換を処理します。
/// Supabase Auth 設定でループバック redirect_url の許可が必要です。
///
/// 固定ポートの候補リスト <see cref="DefaultCandidatePorts"/> に対し明示ポートで
/// リッスンを試し、最初に確保できたポートを <c>redirect_uri</c> に含めて
/// ログインを開始します。
/// </summary>
public class BrowserAuthService : IBrowserAuthService
{
    /// <summary>
    /// Used both in the listener prefix and in the redirect URI, so the host the browser is sent to
    /// is exactly the host HttpListener matches on.
    /// </summary>
    private const string LoopbackHost = "127.0.0.1";

    /// <summary>
    /// ループバックリスナーが使用を試行するポートの候補（優先順に並んでいます）。
    /// </summary>
    public static readonly int[] DefaultCandidatePorts = new[] { 48134, 48135, 48136, 48137, 48138 };

    private readonly string _supabaseUrl;
    private readonly string _supabasePublishableKey;
    private readonly string _oauthClientId;
    /// <summary>
    /// Covers the whole login, including the time the user spends in the browser; the default is
    /// 300 seconds, and it becomes a CancellationTokenSource on each AuthenticateAsync call.
    /// </summary>
    private readonly int _authTimeoutSeconds;
    /// <summary>
    /// Tried in array order by StartListenerOnCandidatePort; the constructor guarantees at least
    /// one entry.
    /// </summary>
    private readonly int[] _candidatePorts;

    public BrowserAuthService(
        string supabaseUrl,
        string supabasePublishableKey,
        string oauthClientId,
        int authTimeoutSeconds = 300,
        int[]? candidatePorts = null)
    {
        // Null strings fail here rather than later, when the endpoints and headers are built.
        _supabaseUrl = supabaseUrl ?? throw new ArgumentNullException(nameof(supabaseUrl));
        _supabasePublishableKey = supabasePublishableKey ?? throw new ArgumentNullException(nameof(supabasePublishableKey));
        _oauthClientId = oauthClientId ?? throw new ArgumentNullException(nameof(oauthClientId));
        _authTimeoutSeconds = authTimeoutSeconds;
        // A null list falls back to the defaults.
        _candidatePorts = candidatePorts ?? DefaultCandidatePorts;
        // An empty list is rejected because no listener could ever start, and the failure message
        // reads the first and last elements.
        if (_candidatePorts.Length == 0)
        {
            throw new ArgumentException("candidatePorts は 1 つ以上指定する必要があります", nameof(candidatePorts));
        }
    }

    /// <summary>
    /// テスト専用: 既定のブラウザー起動処理を差し替えるオーバーライド。
    /// 製品コードでは <c>null</c>（通常の実ブラウザー起動）です。
    /// </summary>
    internal Action<string>? TestOpenBrowserOverride { get; set; }

    /// <summary>
    /// テスト専用: バックチャネル呼び出しのタイムアウトを差し替えるオーバーライド。
    /// 製品コードでは <c>null</c>（通常のデフォルトを使用）です。
    /// </summary>
    internal TimeSpan? TestBackchannelTimeoutOverride { get; set; }

    /// <summary>
    /// システムブラウザで認証を行い、AccessToken / RefreshToken / 有効期限を返します。
    /// </summary>
    public async Task<AuthTokens> AuthenticateAsync(CancellationToken ct = default)
    {
        // Checked before a port is bound, so an already-cancelled call opens no listener.
        ct.ThrowIfCancellationRequested();

        // 候補ポートのうち最初に確保できたポートでリスナーを起動する。
        // 確保したポートを redirect_uri に含めるため、ブラウザに渡した
        // redirect_uri と実際の待ち受けポートが必ず一致する。
        var (listener, port) = StartListenerOnCandidatePort();

        // The browser only borrows the listener; stopping and closing it stays with the finally
        // block below.
        var browser = new LoopbackBrowser(listener, TestOpenBrowserOverride);
        // Created per call because it holds per-flow state, the transport-failure flag and the
        // captured verifier, which must not leak between logins.
        var apiKeyHandler = new ApiKeyHandler(_supabasePublishableKey);

        try
        {
            // 固定 IP + 実ポートでリダイレクト URI を構築
            var redirectUri = $"http://{LoopbackHost}:{port}/callback";

            var supabaseUrl = _supabaseUrl.TrimEnd('/');
            // Endpoints are fixed, so no discovery request is made. LoadProfile false skips a
            // userinfo call. The "none" auth method sends no client secret, leaving PKCE as the
            // proof. Disabling pushed authorization keeps the whole authorize request in the
            // browser URL.
            var options = new OidcClientOptions
            {
                // discovery は使わず Supabase OAuth Server のエンドポイントを静的に設定
                ProviderInformation = new ProviderInformation
                {
                    IssuerName = supabaseUrl,
                    AuthorizeEndpoint = $"{supabaseUrl}/auth/v1/oauth/authorize",
                    TokenEndpoint = $"{supabaseUrl}/auth/v1/oauth/token",
                    KeySet = new Duende.IdentityModel.Jwk.JsonWebKeySet(),
                    TokenEndPointAuthenticationMethods = new[] { "none" }
                },
                ClientId = _oauthClientId,
                RedirectUri = redirectUri,
                Scope = string.Empty,
                LoadProfile = false,
                RefreshDiscoveryDocumentForLogin = false,
                DisablePushedAuthorization = true,
                BackchannelHandler = apiKeyHandler,
                Browser = browser,
            };

            // Test hook; only when set does it replace OidcClient's own backchannel timeout.
            if (TestBackchannelTimeoutOverride is { } overrideTimeout)
            {
                options.BackchannelTimeout = overrideTimeout;
            }

            // タイムアウトと外部キャンセルを linked トークンへ束ねて渡す。
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(_authTimeoutSeconds));
            // Either the caller's token or the app timeout ends the login, whichever fires first.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // Must be set before LoginAsync, since the token exchange inside it runs through the
            // handler, and the handler uses this token to tell app-side cancellation apart from a
            // network failure.
            apiKeyHandler.FlowCancellation = linkedCts.Token;
            var oidcClient = new OidcClient(options);
            // Only feeds the elapsed times in the log lines.
            var stopwatch = Stopwatch.StartNew();
            LoginResult result;

            try
            {
                Log.Information("License v2 (OAuth): 認証コールバックリスナーを開始しました (port={Port})", port);
                // LoginAsync first calls LoopbackBrowser.InvokeAsync, then checks state and
                // exchanges the code through ApiKeyHandler.
                result = await oidcClient.LoginAsync(new LoginRequest(), linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                // アプリ側の認証タイムアウトが経過した場合は明示的なタイムアウトエラーを返す。
                Log.Warning("License v2 (OAuth): 認証がタイムアウトしました (port={Port}, timeoutSeconds={TimeoutSeconds})", port, _authTimeoutSeconds);
                // This filter is tested first, so if the caller's token and the timeout have both
                // fired, the result is still Timeout. A cancellation by the caller alone matches
                // neither filter and propagates as the original OperationCanceledException.
                throw new AuthException(AuthErrorCode.Timeout, "認証がタイムアウトしました");
            }
            catch (OperationCanceledException) when (!linkedCts.Token.IsCancellationRequested)
            {
                // アプリ側のキャンセルでもタイムアウトでもなく、バックチャネルの HTTP 呼び出しが
                // 固有のタイムアウトを超えた場合に捕捉し、送信失敗として分類する。
                Log.Warning(
                    "License v2 (OAuth): バックチャネル呼び出しでタイムアウトが発生しました (port={Port}, elapsedMs={ElapsedMs})",
                    port,
                    stopwatch.ElapsedMilliseconds);
                // Passing a null error with true always lands in the NetworkError branch of
                // ClassifyLoginError.
                throw ClassifyLoginError(error: null, lastRequestFailedTransport: true);
            }

            // OidcClient reports protocol failures such as a state mismatch or an error query
            // parameter in the result instead of throwing.
            if (result.IsError)
            {
                Log.Warning(
                    "License v2 (OAuth): ログインに失敗しました (port={Port}, elapsedMs={ElapsedMs}, error={Error})",
                    port,
                    stopwatch.ElapsedMilliseconds,
                    result.Error);
                // The handler flag reflects only the most recent backchannel call, so an earlier
                // failed request that was followed by a success does not count.
                throw ClassifyLoginError(result.Error, apiKeyHandler.LastRequestFailedTransport);
            }

            Log.Information(
                "License v2 (OAuth): ログインに成功しました (port={Port}, elapsedMs={ElapsedMs})",
                port,
                stopwatch.ElapsedMilliseconds);

            // Taken from the outgoing token request, not from OidcClient. It stays empty if no
            // authorization_code exchange passed through the handler or the verifier failed the
            // format check; the login then fails even though tokens were obtained.
            var authorizationCodeVerifier = apiKeyHandler.AuthorizationCodeVerifier;
            if (string.IsNullOrEmpty(authorizationCodeVerifier))
            {
                throw new AuthException(AuthErrorCode.ServerError, "認証応答を安全に端末登録へ結び付けられませんでした。もう一度ログインしてください。");
            }

            return new AuthTokens(result.AccessToken, result.RefreshToken, result.AccessTokenExpiration, authorizationCodeVerifier);
        }
        finally
        {
            // リスナーを先に停止し、待機中の GetContextAsync を終了させる。
            listener.Stop();
            listener.Close();

            // 待機中だった GetContextAsync の完了を待つ。
            var pendingContextTask = browser.PendingContextTask;
            if (pendingContextTask is not null)
            {
                try
                {
                    // Awaiting observes that exception so it is not left unobserved; it is then
                    // discarded on purpose.
                    await pendingContextTask.ConfigureAwait(false);
                }
                catch
                {
                    // リスナー停止による GetContextAsync の例外は無視する。
                }
            }

            try
            {
                // DelegatingHandler disposal also disposes the inner HttpClientHandler. A failure
                // is only logged, so it cannot replace the returned tokens or the exception
                // already in flight.
                apiKeyHandler.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "License v2 (OAuth): ApiKeyHandler の破棄に失敗しました。");
            }
        }
    }

    /// <summary>
    /// <see cref="AuthException.ErrorCode"/> を明示した <see cref="AuthException"/> を構築し、
    /// 分類不能な場合は <see cref="AuthErrorCode.ServerError"/> を返す。
    /// </summary>
    private static AuthException ClassifyLoginError(string? error, bool lastRequestFailedTransport)
    {
        // UserCancel: ユーザーがブラウザで認証をキャンセルした場合
        if (string.Equals(error, "UserCancel", StringComparison.OrdinalIgnoreCase) ||
            // access_denied: Supabase が返す標準 OAuth エラーコード
            string.Equals(error, "access_denied", StringComparison.OrdinalIgnoreCase))
        {
            // Matched case-insensitively, so "ACCESS_DENIED" also counts. These checks come before
            // the transport flag, so a denied login reports AuthorizationDenied even if an earlier
            // backchannel call failed.
            return new AuthException(AuthErrorCode.AuthorizationDenied, "ログインがキャンセルされました");
        }

        // "Invalid state." は OidcClient の LoginAsync が検出した state 不一致を示す。
        if (string.Equals(error, "Invalid state.", StringComparison.Ordinal))
        {
            // Exact, case-sensitive match on OidcClient's message; "invalid state." would fall
            // through to the later branches.
            return new AuthException(AuthErrorCode.CsrfMismatch, "セキュリティ検証に失敗しました。再度お試しください");
        }

        // バックチャネル（HTTP）送信に失敗していればネットワーク起因と判定する。
        if (lastRequestFailedTransport)
        {
            // Reached only for errors that are neither cancellation nor a state mismatch. Without
            // the flag, the result is the ServerError fallback.
            return new AuthException(AuthErrorCode.NetworkError, "サーバーに接続できません。ネットワーク接続を確認してください。");
        }

        // 予想外のエラーやサーバーエラー — フォールバック
        return new AuthException(AuthErrorCode.ServerError, "サーバーエラーが発生しました。しばらくしてから再度お試しください。");
    }

    /// <summary>
    /// 候補ポートの優先順に明示ポートでリスナー起動を試み、
    /// 最初に成功したポートとリスナーを返す。候補が全滅した場合は
    /// <see cref="AuthErrorCode.ListenerUnavailable"/> の <see cref="AuthException"/> を
    /// スローし、最後の例外は <see cref="Exception.InnerException"/> に保持します。
    /// </summary>
    internal (HttpListener listener, int port) StartListenerOnCandidatePort()
    {
        // Remains null only if no candidate was tried, which the constructor rules out.
        HttpListenerException? lastError = null;

        foreach (var candidate in _candidatePorts)
        {
            var listener = new HttpListener();
            // HttpListener prefixes must end in '/'; "/callback/" also accepts the "/callback"
            // redirect path.
            listener.Prefixes.Add($"http://{LoopbackHost}:{candidate}/callback/");

            try
            {
                // Only HttpListenerException, for example a port already in use or reserved, moves
                // on to the next candidate; any other exception propagates at once.
                listener.Start();
                // The caller owns the started listener and must stop and close it.
                return (listener, candidate);
            }
            catch (HttpListenerException ex)
            {
                // ポートを確保できない場合のみ次の候補へ進む。
                listener.Close();
                lastError = ex;
            }
        }

        Log.Warning(lastError, "License v2 (OAuth): ログイン用の候補ポートを利用できません。");
        // The range is built from the first and last entries, not from sorted values. The defaults
        // give 48134-48138, but a custom list {5000, 6000, 5500} would show 5000-5500.
        var message = $"ログイン用のポート ({_candidatePorts[0]}-{_candidatePorts[^1]}) を利用できません。他のアプリまたは Windows のポート予約と競合している可能性があります。";
        // The inner exception is the one from the last candidate tried.
        throw new AuthException(AuthErrorCode.ListenerUnavailable, message, lastError);
    }

    /// <summary>
    /// Supabase の公開キーを apikey ヘッダーに付加する DelegatingHandler。
    /// Duende.IdentityModel.OidcClient の BackchannelHandler に渡してトークン交換リクエストに使用。
    /// 送信エラーを追跡するために LastRequestFailedTransport フラグを公開する。
    /// </summary>
    private sealed class ApiKeyHandler : DelegatingHandler
    {
        private readonly string _apiKey;

        /// <summary>
        /// The inner HttpClientHandler makes this handler a complete pipeline that OidcClient can
        /// use directly.
        /// </summary>
        public ApiKeyHandler(string apiKey)
            : base(new HttpClientHandler())
        {
            _apiKey = apiKey;
        }

        /// <summary>
        /// Left at default, the token is never cancelled, so every send exception would count as a
        /// transport failure.
        /// </summary>
        public CancellationToken FlowCancellation { get; set; }

        // 直近のバックチャネル送信が例外で失敗した場合に true、成功した場合に false になる。
        public bool LastRequestFailedTransport { get; private set; }

        /// <summary>
        /// Null until a qualifying authorization_code request is seen; a later valid one overwrites
        /// it.
        /// </summary>
        public string? AuthorizationCodeVerifier { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Does not add a second apikey header if one is already present.
            if (!request.Headers.Contains("apikey"))
            {
                request.Headers.Add("apikey", _apiKey);
            }

            // Only bodies sent to a path ending in "/oauth/token" are inspected; other backchannel
            // calls pass through untouched.
            if (request.Content is not null &&
                request.RequestUri?.AbsolutePath.EndsWith("/oauth/token", StringComparison.Ordinal) == true)
            {
                var form = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Other grant types, such as refresh_token, are ignored so they cannot overwrite
                // the captured verifier.
                if (string.Equals(ReadFormValue(form, "grant_type"), "authorization_code", StringComparison.Ordinal))
                {
                    // 認可コード交換で送信した code_verifier を記録する。
                    var verifier = ReadFormValue(form, "code_verifier");
                    // A verifier outside 43–128 characters of letters, digits and "-._~" is not
                    // recorded, and any earlier value stays.
                    if (IsValidPkceVerifier(verifier))
                    {
                        AuthorizationCodeVerifier = verifier;
                    }
                }
            }

            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Any response counts as success, including 4xx and 5xx, because only exceptions
                // set the flag.
                LastRequestFailedTransport = false;
                return response;
            }
            catch (Exception) when (!(FlowCancellation.IsCancellationRequested))
            {
                // アプリ側のキャンセルとネットワーク失敗を区別する。
                LastRequestFailedTransport = true;
                // Rethrown unchanged for OidcClient. When the flow token is already cancelled, the
                // filter does not match and the flag keeps its previous value.
                throw;
            }
        }

        /// <summary>URL エンコードされたフォーム本文から指定キーの値を読み取る。</summary>
        private static string? ReadFormValue(string form, string key)
        {
            // Example: "grant_type=authorization_code&code_verifier=abc" returns "abc" for
            // "code_verifier". The first matching name wins, and names are compared exactly after
            // decoding.
            foreach (var part in form.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = part.IndexOf('=');
                // A part with no '=' is treated as a name with an empty value.
                var rawName = separator >= 0 ? part[..separator] : part;
                if (string.Equals(Uri.UnescapeDataString(rawName.Replace('+', ' ')), key, StringComparison.Ordinal))
                {
                    var rawValue = separator >= 0 ? part[(separator + 1)..] : string.Empty;
                    // '+' is turned into a space before percent-decoding, matching form URL
                    // encoding.
                    return Uri.UnescapeDataString(rawValue.Replace('+', ' '));
                }
            }
            // Null means the key is absent, unlike an empty string for a key with no value.
            return null;
        }

        /// <summary>PKCEで許可される S256 のコード検証子か判定する。</summary>
        private static bool IsValidPkceVerifier(string? value) =>
            value is { Length: >= 43 and <= 128 } && value.All(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~');
    }

    /// <summary>
    /// Duende.IdentityModel.OidcClient の IBrowser 実装。
    /// GetContextAsync の Task 参照を保持し、外部から listener.Stop() を呼んだ際に
    /// AuthenticateAsync 側で待機できるようにする。
    /// </summary>
    internal sealed class LoopbackBrowser : IBrowser
    {
        /// <summary>
        /// Placeholders are filled in by CreateCallbackPageHtml. The CSP blocks everything except
        /// inline styles, plus inline script when the success variant injects it.
        /// </summary>
        private const string CallbackPageTemplate = """
            <!doctype html>
            <html lang="ja">
            <head>
              <meta charset="utf-8">
              <meta name="viewport" content="width=device-width, initial-scale=1">
              <meta name="referrer" content="no-referrer">
              <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'{{SCRIPT_POLICY}}">
              <title>{{TITLE}} | おうち de AI競馬</title>
              <style>
                :root {
                  color-scheme: light dark;
                  --background: #f2f6fb;
                  --surface: #ffffff;
                  --text: #172033;
                  --muted: #4b5563;
                  --accent: #0f766e;
                  --accent-surface: #ccfbf1;
                  --border: #dce3ec;
                  --shadow: rgba(15, 23, 42, .12);
                }
                .page-error { --accent: #b42318; --accent-surface: #fee4e2; }
                * { box-sizing: border-box; }
                body {
                  min-height: 100vh;
                  margin: 0;
                  display: grid;
                  place-items: center;
                  padding: 24px;
                  background: var(--background);
                  color: var(--text);
                  font-family: "Yu Gothic UI", "Meiryo", system-ui, sans-serif;
                }
                .card {
                  width: min(100%, 520px);
                  padding: 40px 36px 36px;
                  text-align: center;
                  background: var(--surface);
                  border: 1px solid var(--border);
                  border-radius: 20px;
                  box-shadow: 0 18px 48px var(--shadow);
                }
                .brand { margin: 0 0 28px; color: var(--muted); font-size: 15px; font-weight: 700; letter-spacing: .08em; }
                .icon {
                  width: 72px;
                  height: 72px;
                  margin: 0 auto 24px;
                  display: grid;
                  place-items: center;
                  border-radius: 50%;
                  background: var(--accent-surface);
                  color: var(--accent);
                  font-size: 40px;
                  font-weight: 800;
                  line-height: 1;
                }
                h1 { margin: 0 0 14px; font-size: clamp(25px, 6vw, 32px); line-height: 1.35; }
                p { margin: 0; color: var(--muted); font-size: 16px; line-height: 1.8; }
                .note { margin-top: 20px; font-size: 14px; }
                button {
                  margin-top: 24px;
                  padding: 11px 22px;
                  border: 2px solid var(--accent);
                  border-radius: 10px;
                  background: var(--accent);
                  color: var(--surface);
                  font: inherit;
                  font-weight: 700;
                  cursor: pointer;
                }
                main:focus-visible, button:focus-visible { outline: 3px solid var(--accent); outline-offset: 5px; }
                @media (prefers-color-scheme: dark) {
                  :root {
                    --background: #0b1120;
                    --surface: #111827;
                    --text: #f8fafc;
                    --muted: #cbd5e1;
                    --accent: #5eead4;
                    --accent-surface: #134e4a;
                    --border: #334155;
                    --shadow: rgba(0, 0, 0, .42);
                  }
                  .page-error { --accent: #fda29b; --accent-surface: #7f1d1d; }
                  button { color: #0b1120; }
                }
                @media (max-width: 480px) { .card { padding: 32px 22px 28px; } }
              </style>
            </head>
            <body class="{{BODY_CLASS}}">
              <main class="card" tabindex="-1">
                <div role="{{STATUS_ROLE}}">
                  <p class="brand">おうち de AI競馬</p>
                  <div class="icon" aria-hidden="true">{{ICON}}</div>
                  <h1>{{HEADING}}</h1>
                  <p>{{MESSAGE}}</p>
                  <p class="note">{{NOTE}}</p>
                </div>
                {{ACTION}}
              </main>
            </body>
            </html>
            """;

        /// <summary>
        /// Both variants are built once per type and reused for every callback.
        /// </summary>
        private static readonly string SuccessHtml = CreateCallbackPageHtml(hasError: false);
        private static readonly string ErrorHtml = CreateCallbackPageHtml(hasError: true);

        internal static string GetCallbackPageHtml(bool hasError)
        {
            return hasError ? ErrorHtml : SuccessHtml;
        }

        /// <summary>
        /// On the success page, the CSP gets "; script-src 'unsafe-inline'" appended so its
        /// close-button script can run. The error page has no script and no such allowance.
        /// </summary>
        private static string CreateCallbackPageHtml(bool hasError)
        {
            // 認証完了ページにのみタブを閉じるボタンとスクリプトを含め、CSP でスクリプトを許可する。
            var action = hasError ? string.Empty : """
                <button type="button" id="close-tab">このタブを閉じる</button>
                <script>
                  document.querySelector('main').focus();
                  document.getElementById('close-tab').addEventListener('click', function () { window.close(); });
                </script>
                """;

            return CallbackPageTemplate
                .Replace("{{SCRIPT_POLICY}}", hasError ? string.Empty : "; script-src 'unsafe-inline'", StringComparison.Ordinal)
                .Replace("{{TITLE}}", hasError ? "認証エラー" : "認証完了", StringComparison.Ordinal)
                .Replace("{{BODY_CLASS}}", hasError ? "page-error" : "page-success", StringComparison.Ordinal)
                .Replace("{{STATUS_ROLE}}", hasError ? "alert" : "status", StringComparison.Ordinal)
                .Replace("{{ICON}}", hasError ? "!" : "✓", StringComparison.Ordinal)
                .Replace("{{HEADING}}", hasError ? "認証を完了できませんでした" : "認証が完了しました", StringComparison.Ordinal)
                .Replace("{{MESSAGE}}", hasError ? "アプリに戻って、もう一度お試しください。" : "アプリに戻って操作を続けてください。", StringComparison.Ordinal)
                .Replace("{{NOTE}}", hasError ? "このタブは手動で閉じてください。" : "ボタンで閉じない場合は、手動でこのタブを閉じてください。", StringComparison.Ordinal)
                .Replace("{{ACTION}}", action, StringComparison.Ordinal);
        }

        /// <summary>
        /// Owned by AuthenticateAsync; this class never stops or closes it.
        /// </summary>
        private readonly HttpListener _listener;
        private readonly Action<string> _openBrowser;

        public LoopbackBrowser(HttpListener listener, Action<string>? openBrowser = null)
        {
            _listener = listener;
            // A null delegate means the real shell launch.
            _openBrowser = openBrowser ?? DefaultOpenBrowser;
        }

        /// <summary>待機中の GetContextAsync Task 参照。null = 未呼出または完了済み。</summary>
        public Task<HttpListenerContext>? PendingContextTask { get; private set; }

        private static void DefaultOpenBrowser(string url)
        {
            // UseShellExecute is needed so the URL opens in the default browser instead of being
            // run as a file.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken)
        {
            // 外部ブラウザを起動し、code または error を含む GET リクエストが届くまで待機して
            // そのコールバック URI を返します。
            try
            {
                // StartUrl is the authorize URL that OidcClient builds with the state and the PKCE
                // challenge.
                _openBrowser(options.StartUrl);
            }
            catch (Exception ex)
            {
                // ブラウザー起動の失敗は明示的なエラーとして返す。
                Log.Warning(ex, "License v2 (OAuth): システムブラウザの起動に失敗しました。");
                // A launch failure goes back to OidcClient as a failed browser result instead of
                // an exception.
                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Response = string.Empty };
            }

            // Serves requests one at a time until one carries code or error; otherwise only
            // cancellation ends the loop.
            while (true)
            {
                // Stored before the await so AuthenticateAsync's finally block can drain it if
                // this wait is abandoned.
                PendingContextTask = _listener.GetContextAsync();
                // GetContextAsync accepts no token, so WaitAsync lets cancellation end the wait
                // while the listener call itself keeps running until Stop.
                var context = await PendingContextTask.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Cleared only after a request arrives; after a cancellation it stays set, which
                // is the case the finally block handles.
                PendingContextTask = null;

                // GET 以外のリクエストは拒否する
                if (context.Request.HttpMethod != "GET")
                {
                    SendResponse(context, 405, "text/plain; charset=utf-8", "Method Not Allowed");
                    continue;
                }

                // 認可コード・エラーパラメーターが含まれる GET リクエストのみを認証レスポンスとして扱う。
                // favicon.ico などそれ以外のリクエストには 404 で応答して次のリクエストを待機する。
                var hasCode = !string.IsNullOrEmpty(context.Request.QueryString["code"]);
                // An error callback still returns a Success browser result; OidcClient reads the
                // error from the URL.
                var hasError = !string.IsNullOrEmpty(context.Request.QueryString["error"]);

                if (hasCode || hasError)
                {
                    // The full URL with its query string goes to OidcClient, which checks state
                    // and extracts the code.
                    var callbackUrl = context.Request.Url!.ToString();
                    // The page is sent before returning so the browser is not left waiting. If
                    // both code and error are present, the error page is shown.
                    SendResponse(context, 200, "text/html; charset=utf-8", GetCallbackPageHtml(hasError));
                    return new BrowserResult
                    {
                        ResultType = BrowserResultType.Success,
                        Response = callbackUrl
                    };
                }

                // A GET without code or error gets 404, and the loop waits for the next request.
                SendResponse(context, 404, "text/plain; charset=utf-8", "Not Found");
            }
        }

        /// <summary>
        /// コールバックレスポンスを送信する。
        /// 送信に失敗しても例外を外へ出さずにログへ記録する。
        /// </summary>
        private static void SendResponse(HttpListenerContext context, int statusCode, string contentType, string body)
        {
            // すべてのコールバック応答でキャッシュとリファラー送信を抑止する
            try
            {
                // Status and headers must be set before the body is written.
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = contentType;
                context.Response.Headers[HttpResponseHeader.CacheControl] = "no-store";
                context.Response.Headers[HttpResponseHeader.Pragma] = "no-cache";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";

                // The length is the UTF-8 byte count, not the character count; for example, each
                // Japanese character here takes three bytes.
                var buffer = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                // Closing the output stream completes and sends the response.
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // Swallowed so a browser that disconnected early does not lose the callback URL
                // that is already in hand.
                Log.Warning(ex, "レスポンス送信に失敗しました");
            }
        }
    }
}
