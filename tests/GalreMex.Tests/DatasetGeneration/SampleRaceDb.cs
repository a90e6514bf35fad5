/*
 * Builds a throwaway SQLite race database for dataset tests. CreateAsync syncs the Race and Diff
 * specs from the sample data into race.db inside a fresh temporary directory, then builds a
 * service provider whose DbContext opens that same file. Callers must create instances through
 * CreateAsync, since Services is only set there, and must dispose them to release the database and
 * delete the directory.
 */
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.DataExtraction;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Services.Handlers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.DatasetGeneration;

/// <summary>
/// A temporary race DB filled from stubs/JvLinkWrapper/sample-data by a setup sync, with the
/// data-layer services the dataset extractors resolve, joined as AddDataLayer joins them.
/// </summary>
internal sealed class SampleRaceDb : IAsyncDisposable
{
    /// <summary>
    /// A new uniquely named temporary directory per instance; it holds race.db and the
    /// imported-feature store.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("galremex-dataset-").FullName;
    public ServiceProvider Services { get; private set; } = null!;

    public static async Task<SampleRaceDb> CreateAsync()
    {
        var db = new SampleRaceDb();
        var options = new JvLinkCoreOptions
        {
            DatabaseFilePath = Path.Combine(db.Directory, "race.db"),
            DataDirectory = DatasetGenerationJobTests.FindSampleData(),
        };
        // The sync finishes, and the session is completed and disposed, before the provider below
        // is pointed at the same file. A failed spec fails the test with its error message.
        using (var client = new JvLinkCoreClient(options))
        await using (var session = client.BeginSyncSession())
        {
            foreach (var spec in new[] { JvDataSpec.Race, JvDataSpec.Diff })
            {
                var result = await session.SyncAsync(spec, new SyncOptions("00000000000000", 4));
                Assert.True(result.Success, result.ErrorMessage);
            }
            session.Complete();
        }
        // The services are registered as scoped, so each scope a caller creates resolves its own
        // DbContext over race.db.
        db.Services = new ServiceCollection()
            .AddDbContext<AIKeibaDbContext>(o => o.UseSqlite("Data Source=" + options.DatabaseFilePath))
            .AddScoped<IAIKeibaReadOnlyData, AIKeibaReadOnlyData>()
            .AddScoped<IPastRaceExtractor, PastRaceExtractor>()
            .AddScoped<IDataIntegrityChecker, DataIntegrityChecker>()
            .BuildServiceProvider();
        return db;
    }

    /// <summary>The imported-feature store, kept in this temporary folder instead of Documents.</summary>
    public SqliteImportedFeatureStore CreateImportedFeatureStore() => new TempStore(Path.Combine(Directory, "imported"));

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // SQLite connection pooling can keep the file open after the provider is disposed.
        // Clearing the pools first lets the directory delete succeed, and a remaining IOException
        // is ignored so cleanup cannot fail a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }

    /// <summary>
    /// Overrides only the data directory, so the store writes under this instance's folder.
    /// </summary>
    private sealed class TempStore(string dir) : SqliteImportedFeatureStore
    {
        public override string GetDataDirectory() => dir;
    }
}
