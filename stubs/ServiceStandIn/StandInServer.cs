using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace ServiceStandIn;

/// <summary>
/// One loopback HTTP server standing in for the program's servers.
/// <list type="bullet">
/// <item>Sign-in (<c>/auth/v1/oauth/authorize</c>): sends the browser back to the program's loopback callback with
/// <c>error=access_denied</c>. Every token, logout, account, device, licence, plug-in and telemetry call is refused
/// with 401, the signing key set (<c>/auth/v1/.well-known/jwks.json</c>) too, so the program can check no token.</item>
/// <item>Announcements (<c>/functions/v1/announcements</c>): the announcements file, as it is
/// (the program's query has no parameters; the program filters by app, version, plan and date itself).</item>
/// <item>Feedback (<c>POST /feedback</c>): each posted body is appended as one line to the feedback file.</item>
/// </list>
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _announcementsFile;
    private readonly string _feedbackFile;
    private readonly object _feedbackLock = new();
    private readonly Task _loop;

    /// <summary>Keeps Japanese text readable in the feedback file.</summary>
    private static readonly JsonSerializerOptions LineOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <param name="baseUrl">Address to listen on, e.g. <c>http://localhost:54100/</c>.</param>
    /// <param name="announcementsFile">JSON served as the announcement list.</param>
    /// <param name="feedbackFile">File that receives one line per posted feedback.</param>
    public StandInServer(string baseUrl, string announcementsFile, string feedbackFile)
    {
        _announcementsFile = announcementsFile;
        _feedbackFile = feedbackFile;
        _listener.Prefixes.Add(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            Console.WriteLine($"{request.HttpMethod} {path}");
            switch (path)
            {
                case "/auth/v1/oauth/authorize":
                    RefuseSignIn(request, response);
                    break;
                case "/functions/v1/announcements" when request.HttpMethod == "GET":
                    Write(response, 200, File.Exists(_announcementsFile)
                        ? File.ReadAllText(_announcementsFile)
                        : "{\"schema_version\":1,\"announcements\":[]}");
                    break;
                case "/feedback" when request.HttpMethod == "POST":
                    AppendFeedback(request);
                    Write(response, 200, "{\"result\":\"success\"}");
                    break;
                default:
                    Write(response, 401, "{\"error\":\"unauthorized\",\"message\":\"This stand-in grants no sign-in, licence or download.\"}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try { Write(response, 500, "{\"error\":\"server_error\"}"); } catch { }
        }
    }

    /// <summary>Sends the browser back to the program's loopback callback with the standard OAuth refusal.</summary>
    private static void RefuseSignIn(HttpListenerRequest request, HttpListenerResponse response)
    {
        var query = HttpUtility.ParseQueryString(request.Url!.Query);
        if (!Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var redirect) || !redirect.IsLoopback)
        {
            Write(response, 400, "{\"error\":\"invalid_request\"}");
            return;
        }

        var location = $"{redirect.GetLeftPart(UriPartial.Path)}?error=access_denied"
            + "&error_description=" + Uri.EscapeDataString("Sign-in is not available on this stand-in.")
            + "&state=" + Uri.EscapeDataString(query["state"] ?? string.Empty);
        response.Redirect(location);
        response.Close();
    }

    private void AppendFeedback(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        var body = reader.ReadToEnd();
        // One compact JSON line per feedback; a body that is not JSON is stored as a JSON string.
        string line;
        try
        {
            using var doc = JsonDocument.Parse(body);
            line = JsonSerializer.Serialize(doc.RootElement, LineOptions);
        }
        catch (JsonException)
        {
            line = JsonSerializer.Serialize(body, LineOptions);
        }
        lock (_feedbackLock)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_feedbackFile));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.AppendAllText(_feedbackFile, line + Environment.NewLine);
        }
    }

    private static void Write(HttpListenerResponse response, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { }
    }
}
