/*
 * Posts a telemetry event as JSON to an edge function endpoint built from the configured base URL.
 * The request carries the license service's access token as a bearer credential and, when
 * configured, a publishable key header. SendAsync checks the reporting setting, the token and the
 * base URL on each call and returns false without sending when any of them is missing. Each
 * request runs under its own timeout linked with the caller's token, and every outcome is reported
 * as a bool instead of an exception. Non-success responses are logged with the status code and a
 * truncated body from ReadErrorDetailAsync.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using GalreMex.Services.License;

namespace GalreMex.Services.Telemetry;

/// <summary>
/// 計測送信の <see cref="ITelemetryClient"/> 実装。Supabase Edge Function
/// <c>telemetry</c> へ計測ヘルスログ / クラッシュ報告を送信する。アプリは
/// <c>telemetry_events</c> に直接 INSERT しない。
/// <para>
/// 送信はすべて best-effort: 上限付きタイムアウト・非同期・一切の例外を握りつぶし、アプリの起動・継続・
/// 終了を妨げない。
/// </para>
/// </summary>
public sealed class SupabaseTelemetryClient : ITelemetryClient
{
    /// <summary>
    /// telemetry Edge Function の相対パス。
    /// <see cref="LicenseSettings.SupabaseUrl"/> は <c>https://&lt;project-ref&gt;.supabase.co</c>
    /// を想定し、末尾スラッシュ付きの BaseAddress を使わずに <c>TrimEnd('/')</c> + 本パスで
    /// URL を連結する。
    /// </summary>
    private const string EndpointPath = "/functions/v1/telemetry";

    /// <summary>
    /// 既定の送信タイムアウト。起動・継続・終了を妨げない best-effort のための上限。
    /// <see cref="SendAsync"/> で送信ごとに作る CancellationTokenSource に渡す
    /// (<c>HttpClient.Timeout</c> ではなく送信ごとの粒度で掛ける)。
    /// </summary>
    internal static readonly TimeSpan DefaultSendTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Shared empty dictionary, so a null payload serializes as an empty JSON object rather than
    /// null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> EmptyPayload = new Dictionary<string, object>();

    private readonly HttpClient _http;
    private readonly ILicenseService? _licenseService;
    private readonly AppSettings _settings;
    /// <summary>
    /// Captured once as a reference; its SupabaseUrl and key are read again on every send.
    /// </summary>
    private readonly LicenseSettings _licenseSettings;
    private readonly IAppContext _appContext;
    private readonly TimeSpan _sendTimeout;

    /// <summary>計測送信クライアントを生成する (DI 用)。</summary>
    public SupabaseTelemetryClient(
        HttpClient http,
        ILicenseService? licenseService,
        Microsoft.Extensions.Options.IOptions<AppSettings> appSettings,
        IAppContext appContext)
        : this(http, licenseService, appSettings, appContext, DefaultSendTimeout)
    {
    }

    /// <summary>
    /// テスト用: 送信タイムアウトを外部から指定できるコンストラクター。タイムアウトが発火する経路を
    /// 短いタイムアウトの注入で確定させるために存在する。DI 登録には使用しない。
    /// </summary>
    internal SupabaseTelemetryClient(
        HttpClient http,
        ILicenseService? licenseService,
        Microsoft.Extensions.Options.IOptions<AppSettings> appSettings,
        IAppContext appContext,
        TimeSpan sendTimeout)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _licenseService = licenseService; // null の場合は送信をスキップする
        // Both a null options wrapper and a null Value throw, and each is reported under the
        // appSettings name.
        _settings = (appSettings ?? throw new ArgumentNullException(nameof(appSettings))).Value ?? throw new ArgumentNullException(nameof(appSettings));
        _licenseSettings = _settings.License;
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        _sendTimeout = sendTimeout;
    }

    /// <inheritdoc />
    public async Task<bool> SendAsync(string eventName, IReadOnlyDictionary<string, object>? payload, CancellationToken ct = default)
    {
        try
        {
            // 利用環境の自動送信がオフなら送らない
            if (!_settings.Telemetry.ErrorReportingEnabled)
            {
                return false;
            }

            string? accessToken = _licenseService?.GetAccessToken();
            if (string.IsNullOrEmpty(accessToken))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_licenseSettings.SupabaseUrl))
            {
                Serilog.Log.Debug("[Telemetry] SupabaseUrl 未設定のため送信をスキップします");
                return false;
            }

            // TrimEnd removes all trailing slashes, so a base ending in one or more slashes still
            // joins the path with exactly one.
            string endpoint = _licenseSettings.SupabaseUrl.TrimEnd('/') + EndpointPath;

            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            if (!string.IsNullOrEmpty(_licenseSettings.SupabasePublishableKey))
            {
                req.Headers.Add("apikey", _licenseSettings.SupabasePublishableKey);
            }

            // Set on each request message rather than on the shared HttpClient's default headers,
            // so a changed token is used on the next send.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            // The anonymous type's property names become the JSON keys event_name, app_version and
            // payload.
            string body = JsonConvert.SerializeObject(new
            {
                event_name = eventName,
                app_version = _appContext.Version,
                payload = payload ?? EmptyPayload,
            });
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

            // 送信ごとの linked CTS で上限を掛ける。HttpClient.Timeout は使わない。
            // 呼び出し元のキャンセルも捨てない (linked)。
            using var timeoutCts = new CancellationTokenSource(_sendTimeout);
            // The timeout clock starts here, after the checks and serialization, and covers both
            // sending and reading the full body.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            using HttpResponseMessage resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, linkedCts.Token)
                .ConfigureAwait(false);
            // ResponseContentRead buffers the body before SendAsync returns, so
            // ReadErrorDetailAsync reads already buffered content and takes no token.
            if (!resp.IsSuccessStatusCode)
            {
                string detail = await ReadErrorDetailAsync(resp).ConfigureAwait(false);
                Serilog.Log.Warning(
                    "[Telemetry] 送信に失敗しました (event={Event}, status={Status}, detail={Detail})",
                    eventName, (int)resp.StatusCode, detail);
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // タイムアウト/呼び出し元キャンセルは例外にせず false を返す。
            return false;
        }
        catch (Exception ex)
        {
            // best-effort: 構成不備・通信失敗などの例外はアプリの起動・継続・終了を妨げない。
            Serilog.Log.Warning(ex, "[Telemetry] 送信で例外が発生しました (best-effort のため握りつぶします)");
            return false;
        }
    }

    // Edge Function のエラー応答本文を読み、切り分けに使えるよう先頭 300 文字に切り詰める。
    // 読み取れない場合は空文字にして呼び出し元のログ出力を妨げない。
    private static async Task<string> ReadErrorDetailAsync(HttpResponseMessage resp)
    {
        try
        {
            string content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            // Example: a 1,000-character body yields its first 300 characters; a body of 300
            // characters or fewer is returned whole.
            return content.Length > 300 ? content[..300] : content;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
