using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Nordatra.WpfFoundation.Services;
using Serilog;

namespace GalreMex.Services;

/// <summary>
/// フィードバックを設定のフィードバック受付 URL（<see cref="FeedbackSettings.GasWebAppUrl"/>）へ JSON で POST する。
/// </summary>
public sealed class FeedbackService : IFeedbackService
{
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    private readonly string _endpointUrl;
    private readonly string _appVersion;
    private readonly string _appName;
    private readonly HttpClient _http;

    public FeedbackService(string endpointUrl, string appVersion, string appName, HttpClient? http = null)
    {
        _endpointUrl = endpointUrl ?? string.Empty;
        _appVersion = appVersion ?? string.Empty;
        _appName = appName ?? string.Empty;
        _http = http ?? new HttpClient { Timeout = SendTimeout };
    }

    /// <summary>送信して、受付側が 2xx を返したら true。URL が無効・通信失敗は false。</summary>
    public async Task<bool> SendFeedbackAsync(string category, string content, string? name, string? contact)
    {
        if (!Uri.TryCreate(_endpointUrl, UriKind.Absolute, out var uri))
        {
            Log.Warning("[Feedback] 送信先 URL が設定されていません");
            return false;
        }

        var body = JsonConvert.SerializeObject(new
        {
            app = _appName,
            version = _appVersion,
            category,
            content,
            name,
            contact,
            sent_at = DateTimeOffset.UtcNow,
        });
        try
        {
            using var response = await _http.PostAsync(uri, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("[Feedback] 送信に失敗しました (status={Status})", (int)response.StatusCode);
            }
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Warning(ex, "[Feedback] 送信に失敗しました");
            return false;
        }
    }
}
