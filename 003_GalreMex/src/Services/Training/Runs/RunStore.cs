/*
 * Persists each Run as an indented JSON file named after its RunId, all in one folder. A single
 * SemaphoreSlim serializes every public operation, so saves, deletes, listings and the
 * interrupted-run sweep never overlap within one instance. Each write goes to a .tmp file that is
 * then moved over the target. Reading skips any file that cannot be read or parsed.
 */
using System.IO;
using Newtonsoft.Json;
using Serilog;

namespace GalreMex.Services.Training.Runs;

/// <summary>
/// <see cref="IRunStore"/> の標準実装。
/// ランごとに <c>{RunId}.json</c> を保存する（既定の保存先は <c>{MyDocuments}\GalreMex\runs</c>）。
/// </summary>
public sealed class RunStore : IRunStore
{
    private static readonly JsonSerializerSettings SerializerSettings = new() { Formatting = Formatting.Indented };

    private readonly string _runsDirectory;
    /// <summary>
    /// Holds one permit. WriteAsync and ReadAllAsync expect the caller to already hold it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="runsDirectoryOverride">保存先フォルダ（null または空なら既定の場所）</param>
    public RunStore(string? runsDirectoryOverride = null)
    {
        // Whitespace-only overrides also fall back to the Documents folder.
        _runsDirectory = string.IsNullOrWhiteSpace(runsDirectoryOverride)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalreMex", "runs")
            : runsDirectoryOverride;
    }

    /// <inheritdoc/>
    public async Task SaveRunAsync(Run run)
    {
        ArgumentNullException.ThrowIfNull(run);
        await _gate.WaitAsync();
        try
        {
            await WriteAsync(run);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<Run>> GetAllRunsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            return (await ReadAllAsync()).OrderByDescending(r => r.CreatedAt).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task DeleteRunAsync(string runId)
    {
        // The id is checked before waiting on the gate, so a bad id throws ArgumentException
        // without taking the lock.
        var path = GetRunPath(runId);
        await _gate.WaitAsync();
        try
        {
            // A missing file is not treated as an error.
            if (File.Exists(path)) File.Delete(path);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<int> MarkInterruptedRunsAsync(DateTime startedBefore)
    {
        await _gate.WaitAsync();
        try
        {
            var count = 0;
            foreach (var run in await ReadAllAsync())
            {
                // Only Running entries created strictly before the cutoff change; a run created at
                // or after it is left as it is.
                if (run.Status != RunStatus.Running || run.CreatedAt >= startedBefore) continue;
                run.Status = RunStatus.Failed;
                // An error message that is already set is kept.
                run.ErrorMessage ??= "終了が記録されないまま中断されました";
                await WriteAsync(run);
                count++;
            }
            return count;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task WriteAsync(Run run)
    {
        // Created on demand, so the first save works even when the folder does not exist yet.
        Directory.CreateDirectory(_runsDirectory);
        var path = GetRunPath(run.RunId);
        var tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, JsonConvert.SerializeObject(run, SerializerSettings));
        // The old file is replaced only after the new text is fully written, so a failed write
        // leaves the previous JSON rather than a partial one.
        File.Move(tempPath, path, overwrite: true);
    }

    private async Task<List<Run>> ReadAllAsync()
    {
        var runs = new List<Run>();
        // No folder yet means no runs, not an error.
        if (!Directory.Exists(_runsDirectory)) return runs;
        // The *.json pattern leaves out any .json.tmp files left behind.
        foreach (var file in Directory.EnumerateFiles(_runsDirectory, "*.json"))
        {
            try
            {
                var run = JsonConvert.DeserializeObject<Run>(await File.ReadAllTextAsync(file), SerializerSettings);
                // A file holding JSON null deserializes to null and is skipped.
                if (run != null) runs.Add(run);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // One unreadable file must not hide the other runs.
                Log.Warning(ex, "[RunStore] ランファイルを読み込めませんでした: {File}", Path.GetFileName(file));
            }
        }
        return runs;
    }

    private string GetRunPath(string runId)
    {
        // The id becomes a file name, so anything that could leave the folder is refused.
        if (string.IsNullOrWhiteSpace(runId)
            || runId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || runId.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException($"不正なランIDです: {runId}", nameof(runId));
        }
        // For example, run id abc becomes abc.json inside the runs folder.
        return Path.Combine(_runsDirectory, runId + ".json");
    }
}
