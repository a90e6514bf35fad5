/*
 * Builds the race DB as the data layer builds it. A JV-Link client and query read the sample data
 * folder and write a new SQLite file in a temporary directory, an EF Core context is opened on
 * that same file, and the query and data services sit on top. Each RaceDb owns its directory and
 * deletes it on Dispose. ScriptedUser answers the orchestrator's dialogs as confirmed and counts
 * or records them, so tests can check which dialogs were asked.
 */
using GalreMex.Data;
using GalreMex.Services;
using GalreMex.Services.Query;
using GalreMex.Services.Sync;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.DataSync;

/// <summary>
/// The race-DB services joined as the program's data layer joins them (AddDataLayer), over the
/// stand-in's sample data and a temporary SQLite file.
/// </summary>
internal sealed class RaceDb : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder per instance, so tests running side by
    /// side do not share a database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galremex-racedb-").FullName;
    private readonly ServiceProvider _services;

    public RaceDb()
    {
        Options = new JvLinkCoreOptions
        {
            DataDirectory = SampleDataDirectory(),
            DatabaseFilePath = Path.Combine(_dir, "race.db"),
        };
        Core = new JvLinkCoreClient(Options);
        Query = new RaceDbQuery(Options);
        Availability = JvLinkAvailabilityState.Available();
        // The EF Core context points at the same race.db that the client writes, so
        // AIKeibaReadOnlyData reads what the syncs store.
        _services = new ServiceCollection()
            .AddDbContext<AIKeibaDbContext>(o => o.UseSqlite("Data Source=" + Options.DatabaseFilePath))
            .AddScoped<IAIKeibaReadOnlyData, AIKeibaReadOnlyData>()
            .BuildServiceProvider();
        // Built without a clock delegate, unlike the RaceQueryService instances that
        // DataSyncRulesTests makes with a fixed date.
        RaceQuery = new RaceQueryService(Query, _services);
        // Gate is set by its property initializer, which runs before this constructor body, so it
        // is not null here. Because SyncService shares the client, options, query, gate and
        // availability, syncs through Core and through Service act on one database.
        Service = new RaceDataService(RaceQuery, new HorseQueryService(Query), new OddsQueryService(Query),
            new SyncService(Core, Options, Query, Gate, Availability));
    }

    public JvLinkCoreOptions Options { get; }
    public JvLinkCoreClient Core { get; }
    public RaceDbQuery Query { get; }
    public SyncSerializationGate Gate { get; } = new();
    public JvLinkAvailabilityState Availability { get; }
    public RaceQueryService RaceQuery { get; }
    public RaceDataService Service { get; }
    public IServiceProvider Services => _services;

    public void Dispose()
    {
        Service.Dispose();
        _services.Dispose();
        // Pooled SQLite connections can keep race.db open. Clearing the pools lets the folder be
        // deleted, and an IOException that still occurs is swallowed so disposal cannot fail the
        // test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>stubs/JvLinkWrapper/sample-data, found by walking up from the test assembly.</summary>
    private static string SampleDataDirectory()
    {
        // Walks from the test binary folder up to the file-system root and returns the first
        // ancestor that contains the sample-data folder. It throws if no ancestor does.
        for (var dir = new DirectoryInfo(System.AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "JvLinkWrapper", "sample-data");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("stubs/JvLinkWrapper/sample-data");
    }
}

/// <summary>Answers the orchestrator's dialogs as a user who picks <see cref="Year"/> and confirms.</summary>
internal sealed class ScriptedUser : IUserInteraction
{
    /// <summary>
    /// The year every setup or maintenance dialog answers with; 2025 matches the sample races.
    /// </summary>
    public int Year { get; init; } = 2025;
    public List<string> Messages { get; } = [];
    public List<int?> JvLinkErrors { get; } = [];
    public int ProgressDialogs { get; private set; }
    public int YearDialogs { get; private set; }

    public Task<bool?> ShowProgressDialogAsync(Nordatra.WpfFoundation.ViewModels.ProgressWindowViewModel progressViewModel)
    {
        ProgressDialogs++;
        // Counts the call and returns a null dialog result at once, without waiting for the
        // progress to end.
        return Task.FromResult<bool?>(null);
    }

    public Task<(bool confirmed, int year)> ShowSetupYearSelectionDialogAsync()
    {
        YearDialogs++;
        return Task.FromResult((true, Year));
    }

    /// <summary>
    /// Always confirms Rebuild with Year, and is not counted in YearDialogs.
    /// </summary>
    public Task<(bool confirmed, Nordatra.WpfFoundation.ViewModels.MaintenanceOperation operation, int year)> ShowSetupMaintenanceDialogAsync()
        => Task.FromResult((true, Nordatra.WpfFoundation.ViewModels.MaintenanceOperation.Rebuild, Year));

    /// <summary>
    /// Every confirmation dialog answers true.
    /// </summary>
    public Task<bool> ShowReSetupUnnecessaryWarningDialogAsync(int existingYear, int selectedYear) => Task.FromResult(true);
    public Task<bool> ShowCleanupTemporaryRecordsConfirmDialogAsync() => Task.FromResult(true);
    public void ShowMessage(string message, string title) => Messages.Add(title + ": " + message);

    public Task ShowJvLinkErrorAsync(int? errorCode, string message, string title)
    {
        // Only the error code is kept, so tests compare codes and not message text.
        JvLinkErrors.Add(errorCode);
        return Task.CompletedTask;
    }
}
