using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using GalreMex.Services.GpuPlugin.Models;
using GalreMex.Services.License;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;

namespace GalreMex.Services.GpuPlugin;

/// <summary>
/// サインイン中のアクセストークンで、ランタイム zip とその SHA256 sidecar の署名付き URL をサーバーへ求める。
/// トークンが無い・サーバーが拒んだ場合は例外を投げ、ダウンロードは始まらない。
/// </summary>
public sealed class SupabasePluginDownloadUrlProvider : IGpuPluginDownloadUrlProvider
{
    private const string EndpointPath = "/functions/v1/plugin-download-url";

    private readonly HttpClient _http;
    private readonly ILicenseService? _licenseService;
    private readonly LicenseSettings _licenseSettings;

    public SupabasePluginDownloadUrlProvider(HttpClient http, ILicenseService? licenseService, IOptions<AppSettings> appSettings)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _licenseService = licenseService;
        _licenseSettings = appSettings?.Value?.License ?? throw new ArgumentNullException(nameof(appSettings));
    }

    public async Task<PluginDownloadUrls> GetAsync(GpuRuntimeDescriptor runtime, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        var token = _licenseService?.GetAccessToken();
        if (string.IsNullOrEmpty(token))
        {
            throw new UnauthorizedAccessException("学習ランタイムの取得にはログインが必要です。");
        }
        if (string.IsNullOrWhiteSpace(_licenseSettings.SupabaseUrl))
        {
            throw new InvalidOperationException("配信サーバーの URL が設定されていません。");
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, _licenseSettings.SupabaseUrl.TrimEnd('/') + EndpointPath);
        req.Headers.Add("apikey", _licenseSettings.SupabasePublishableKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(
            JsonConvert.SerializeObject(new { plugin_name = runtime.PluginName, plugin_version = runtime.ExpectedVersion }),
            Encoding.UTF8,
            "application/json");

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            throw GpuPluginDownloadErrors.RuntimeUnavailable();
        }
        if (!resp.IsSuccessStatusCode)
        {
            Log.Warning("[GpuPluginDownloader] 署名付き URL を取得できません (status={Status})", (int)resp.StatusCode);
            throw new HttpRequestException($"署名付き URL を取得できません (status={(int)resp.StatusCode})", null, resp.StatusCode);
        }

        var body = JsonConvert.DeserializeAnonymousType(json, new { url = "", sha256_url = "" });
        if (string.IsNullOrEmpty(body?.url) || string.IsNullOrEmpty(body.sha256_url))
        {
            throw new InvalidOperationException("署名付き URL の応答が不正です。");
        }
        return new PluginDownloadUrls(body.url, body.sha256_url);
    }
}
