using System.IO;
using Newtonsoft.Json;
using GalreMex.Services.Training.Models;
using Serilog;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// <see cref="ITuningSessionService"/> の標準実装。
/// セッションごとに <c>{SessionId}.json</c> を保存する
/// （既定の保存先は <c>{MyDocuments}\GalreMex\tuning_sessions</c>）。
/// </summary>
public sealed class TuningSessionService : ITuningSessionService
{
    private const string FileExtension = ".json";

    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        Formatting = Formatting.Indented,
        // Parameter values are stored as plain JSON numbers and strings; on load they come back as
        // long, double, string or bool, which the trainers read through Convert.
        TypeNameHandling = TypeNameHandling.None,
    };

    private readonly string _sessionsDirectory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="sessionsDirectoryOverride">保存先フォルダ（null または空なら既定の場所）</param>
    public TuningSessionService(string? sessionsDirectoryOverride = null)
    {
        _sessionsDirectory = string.IsNullOrWhiteSpace(sessionsDirectoryOverride)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "GalreMex",
                "tuning_sessions")
            : sessionsDirectoryOverride;
    }

    /// <inheritdoc/>
    public async Task SaveSessionAsync(TuningSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var path = GetSessionPath(session.SessionId);

        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_sessionsDirectory);
            session.UpdatedAt = DateTime.Now;
            var json = JsonConvert.SerializeObject(session, SerializerSettings);

            // Written to a temporary file first and then moved over the old one, so a crash while
            // writing never leaves a half-written session behind.
            var tempPath = path + ".tmp";
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<TuningSession>> GetResumableSessionsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!Directory.Exists(_sessionsDirectory))
            {
                return [];
            }

            var sessions = new List<TuningSession>();
            foreach (var file in Directory.EnumerateFiles(_sessionsDirectory, "*" + FileExtension))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var session = JsonConvert.DeserializeObject<TuningSession>(json, SerializerSettings);
                    if (session?.CanResume == true)
                    {
                        sessions.Add(session);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // One unreadable file must not hide the other sessions.
                    Log.Warning(ex, "[TuningSessionService] セッションファイルを読み込めませんでした: {File}", Path.GetFileName(file));
                }
            }

            return sessions.OrderByDescending(s => s.UpdatedAt).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task DeleteSessionAsync(string sessionId)
    {
        var path = GetSessionPath(sessionId);

        await _gate.WaitAsync();
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private string GetSessionPath(string sessionId)
    {
        // The id becomes a file name, so anything that could leave the folder is refused.
        if (string.IsNullOrWhiteSpace(sessionId)
            || sessionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || sessionId.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException($"不正なセッションIDです: {sessionId}", nameof(sessionId));
        }

        return Path.Combine(_sessionsDirectory, sessionId + FileExtension);
    }
}
