/*
 * Creates a race database in a new temporary directory by syncing race data from the sample-data
 * folder, then returns a query object over that file. Each call makes its own directory, so tests
 * never share a database.
 */
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Services.Handlers;

namespace GalreMex.Tests.Prediction;

/// <summary>Fills a temporary race DB from stubs/JvLinkWrapper/sample-data by a setup sync.</summary>
internal static class SampleRaceDb
{
    public static async Task<RaceDbQuery> CreateAsync()
    {
        var dir = Directory.CreateTempSubdirectory("galremex-race-").FullName;
        var options = new JvLinkCoreOptions
        {
            DatabaseFilePath = Path.Combine(dir, "race.db"),
            DataDirectory = FindSampleData(),
        };
        using var client = new JvLinkCoreClient(options);
        await using var session = client.BeginSyncSession();
        var result = await session.SyncAsync(JvDataSpec.Race, new SyncOptions("00000000000000", 4));
        Assert.True(result.Success, result.ErrorMessage);
        session.Complete();
        // The client and session are disposed on return. The query object works only from the
        // options, reading the database file the sync wrote.
        return new RaceDbQuery(options);
    }

    private static string FindSampleData()
    {
        // Walks up from the test binary's directory towards the filesystem root, so the sample
        // data is found however deep the build output sits. If no ancestor holds it, the method
        // throws.
        for (var d = new DirectoryInfo(System.AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "stubs", "JvLinkWrapper", "sample-data");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("stubs/JvLinkWrapper/sample-data");
    }
}
