/*
 * Keeps the track records of all models in one indented JSON array file. Each read or append loads
 * the whole file under an instance lock, and an append rewrites the full list. A missing file or
 * unreadable JSON reads as empty.
 */
using Newtonsoft.Json;
using Serilog;

namespace GalreMex.Services.TrackRecord;

/// <summary>
/// 実績を JSON ファイル（既定は %LOCALAPPDATA%\GalreMex\track-records.json）に保存するストア。
/// </summary>
public sealed class TrackRecordStore : ITrackRecordStore
{
    private readonly string _filePath;
    private readonly object _lock = new();

    public TrackRecordStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreMex",
            "track-records.json");
    }

    /// <inheritdoc />
    public IReadOnlyList<TrackRecordEntry> GetEntries(string modelName)
    {
        lock (_lock)
        {
            // Model names are compared with exact ordinal comparison, so names that differ only in
            // case count as different models.
            return Load().Where(e => string.Equals(e.ModelName, modelName, StringComparison.Ordinal)).ToList();
        }
    }

    /// <inheritdoc />
    public void Add(TrackRecordEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_lock)
        {
            // Appending reloads from disk rather than using a cache. If the file holds unreadable
            // JSON, Load gives an empty list and the rewritten file contains only this entry.
            var entries = Load();
            entries.Add(entry);
            // The folder is created on the first write, never on a read.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
        }
    }

    private List<TrackRecordEntry> Load()
    {
        if (!File.Exists(_filePath)) return new List<TrackRecordEntry>();
        try
        {
            return JsonConvert.DeserializeObject<List<TrackRecordEntry>>(File.ReadAllText(_filePath))
                ?? new List<TrackRecordEntry>();
        }
        catch (JsonException ex)
        {
            // Only JSON errors are caught here. I/O errors from reading pass to the caller.
            Log.Warning(ex, "[TrackRecord] 実績ファイルを読み込めません: {Path}", _filePath);
            return new List<TrackRecordEntry>();
        }
    }
}
