/*
 * Posts download audit events (started, completed, failed) as JSON to an endpoint under the
 * configured license base URL, sending the license service's access token as a bearer token. Each
 * public method builds an anonymous object with snake_case names and passes it to PostAsync.
 * PostAsync sends nothing when there is no token or no base URL, limits each request to 5 seconds,
 * and catches every exception, so callers' tasks never fault.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using GalreMex.Services.License;
using Serilog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// audit-plugin-download Edge Function にダウンロードのイベントを POST する。
/// best-effort: 失敗しても本体ダウンロードには影響させない。
/// </summary>
public sealed class SupabaseGpuPluginAuditLogger : IGpuPluginAuditLogger
{
    /// <summary>
    /// Added after the base URL with trailing slashes removed, so a base ending in "/" does not
    /// produce a double slash.
    /// </summary>
    private const string EndpointPath = "/functions/v1/audit-plugin-download";

    /// <summary>audit POST は best-effort のため、本体ダウンロードを待たせないよう 5 秒と短くする。</summary>
    private static readonly TimeSpan AuditPostTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly ILicenseService _licenseService;
    private readonly LicenseSettings _licenseSettings;

    public SupabaseGpuPluginAuditLogger(
        HttpClient http,
        ILicenseService licenseService,
        IOptions<AppSettings> appSettings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Not checked for null. PostAsync calls it with "?.", so a null service means no token and
        // no posts.
        _licenseService = licenseService;
        if (appSettings?.Value is null)
        {
            throw new ArgumentNullException(nameof(appSettings));
        }
        _licenseSettings = appSettings.Value.License;
    }

    public Task LogStartedAsync(string pluginName, string pluginVersion, CancellationToken ct)
        => PostAsync(
            new
            {
                plugin_name = pluginName,
                plugin_version = pluginVersion,
                event_type = "started",
            },
            ct);

    /// <summary>
    /// Adds the byte count and the duration in milliseconds to the started-event fields.
    /// </summary>
    public Task LogCompletedAsync(string pluginName, string pluginVersion, long bytesTotal, long durationMs, CancellationToken ct)
        => PostAsync(
            new
            {
                plugin_name = pluginName,
                plugin_version = pluginVersion,
                event_type = "completed",
                bytes_total = bytesTotal,
                duration_ms = durationMs,
            },
            ct);

    /// <summary>
    /// An empty message is sent as JSON null. Longer messages are cut to their first 500
    /// characters, so an 800-character message sends 500.
    /// </summary>
    public Task LogFailedAsync(string pluginName, string pluginVersion, string errorMessage, CancellationToken ct)
        => PostAsync(
            new
            {
                plugin_name = pluginName,
                plugin_version = pluginVersion,
                event_type = "failed",
                error_message = string.IsNullOrEmpty(errorMessage) ? null : (errorMessage.Length > 500 ? errorMessage[..500] : errorMessage),
            },
            ct);

    private async Task PostAsync(object body, CancellationToken ct)
    {
        try
        {
            // アクセストークンが無ければ送らない。
            string? token = _licenseService?.GetAccessToken();
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_licenseSettings.SupabaseUrl))
            {
                Log.Debug("[GpuPluginAudit] SupabaseUrl 未設定のため audit POST スキップ");
                return;
            }

            string url = _licenseSettings.SupabaseUrl.TrimEnd('/') + EndpointPath;
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            string json = JsonConvert.SerializeObject(body);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // 本体ダウンロードとは別に、短いタイムアウトで打ち切る。
            using var timeoutCts = new CancellationTokenSource(AuditPostTimeout);
            // Linking means either the caller's token or the 5-second timer cancels the send.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            using HttpResponseMessage resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, linkedCts.Token)
                .ConfigureAwait(false);
            // A non-success status is only logged. Nothing is retried or thrown.
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warning("[GpuPluginAudit] POST 失敗 (status={Status})", (int)resp.StatusCode);
            }
        }
        catch (OperationCanceledException)
        {
            // 取消・タイムアウトは通常の終了。エラーログにせず戻す。
        }
        catch (Exception ex)
        {
            // 例外であっても本体ダウンロードを失敗扱いにしない。
            Log.Warning(ex, "[GpuPluginAudit] POST 例外 (best-effort のため握りつぶす)");
        }
    }
}
