/*
 * Exercises data-set generation over a race DB synced from the sample data. The tests cover a
 * horse data set with a past-race column and an integrity warning, a derived arithmetic feature,
 * an imported CSV feature joined by horse, and the wizard's turf-only filter. Expected values are
 * worked out from the sample JSON files themselves (SE, CK, RA), which Sample reads from the
 * folder that FindSampleData finds. GenerateAsync writes each .oaidata file into the DB's
 * directory and reads it back through OaiDataReader, so the checks see the file as written.
 */
using System.Text.Json;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Tests.Shell;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Dataset;
using GalreMex.ViewModels.Wizard;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Services.Handlers;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.DatasetGeneration;

/// <summary>The data-set jobs through DatasetGenerationService over the race DB synced from the sample data.</summary>
public class DatasetGenerationJobTests
{
    /// <summary>
    /// A horse-level config with five analysis columns and Futan standardised. Each test gives it
    /// its own name, which also names its output file.
    /// </summary>
    private static ModelConfig HorseConfig(string name) => new()
    {
        Name = name,
        DataGranularity = DataGranularity.Horse,
        Columns = new ColumnConfig { AnalysisData = ["Umaban", "Futan", "BaTaijyu", "SexCd", "ActualRank"] },
        Transformations = new() { ["Futan"] = new TransformationConfig { Type = TransformationType.Standardization } },
    };

    private static async Task<(OaiDataGenerationResult Result, OaiDataMetadata Metadata, List<Services.DatasetGeneration.Models.DatasetRow> Rows)>
        GenerateAsync(SampleRaceDb db, ModelConfig config, IImportedFeatureStore? store = null)
    {
        var service = new DatasetGenerationService(db.Services, store);
        // The output path is the config name plus .oaidata inside the DB folder, so two configs in
        // one test write separate files.
        var result = await service.GenerateOaiDataAsync(config, Path.Combine(db.Directory, config.Name + ".oaidata"));
        Assert.True(result.Success, result.ErrorMessage);
        await using var reader = new OaiDataReader();
        // Reads the file back from disk, so metadata and rows are checked as stored and not as
        // held in memory.
        var (metadata, rows) = await reader.ReadAllAsync(result.FilePath);
        return (result, metadata, rows);
    }

    [Fact]
    public async Task Generates_a_horse_dataset_with_schema_stats_and_integrity_warnings()
    {
        await using var db = await SampleRaceDb.CreateAsync();
        var entries = Sample("SE");
        // Only entries with a final rank above 0 are counted as expected rows in the checks below.
        var placed = entries.Where(se => se.GetProperty("KakuteiJyuni").GetInt32() > 0).ToList();
        // A horse's earlier run goes missing from the DB: its next race, whose CK counts that run, is dropped.
        var registered = Sample("CK").ToDictionary(ck => ck.GetProperty("Id").GetString()!, ck => ck.GetProperty("TorokuRaceCount").GetInt32());
        // CK records are keyed by RaceId followed by KettoNum and map to their TorokuRaceCount.
        // The test picks a placed entry with a count above 0, then the same horse's entry in an
        // ordinally smaller RaceId, and deletes that earlier row straight from race.db.
        var later = placed.First(se => registered[Str(se, "RaceId") + Str(se, "KettoNum")] > 0);
        var earlier = entries.First(se => Str(se, "KettoNum") == Str(later, "KettoNum") && string.CompareOrdinal(Str(se, "RaceId"), Str(later, "RaceId")) < 0);
        await using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(db.Directory, "race.db")))
        {
            await connection.OpenAsync();
            var delete = connection.CreateCommand();
            delete.CommandText = "DELETE FROM RaceHorses WHERE Id = $id";
            delete.Parameters.AddWithValue("$id", Str(earlier, "Id"));
            // Exactly one row must be deleted, or the expected counts below would be off.
            Assert.Equal(1, await delete.ExecuteNonQueryAsync());
        }
        var config = HorseConfig("base");
        // One past race with only the rank column, so the deleted run becomes that missing past
        // race for the later entry.
        config.PastRace = new PastRaceConfig { Enabled = true, PastRaceCount = 1, SelectedColumnKeys = [PastRaceColumnKeys.Rank] };

        var (result, metadata, rows) = await GenerateAsync(db, config);

        // The expected rows are the placed entries minus the deleted one and minus every entry of
        // the later entry's race. The whole race is dropped, and exactly one missing-past-race
        // warning is reported.
        var expected = placed.Where(se => Str(se, "Id") != Str(earlier, "Id") && Str(se, "RaceId") != Str(later, "RaceId")).ToList();
        Assert.Equal(expected.Count, result.RecordCount);
        Assert.Equal(expected.Select(se => Str(se, "RaceId")).Order(), rows.Select(r => r.RaceId).Order());
        Assert.Equal(1, result.IntegrityWarnings!.MissingPastRaceCount);
        Assert.Equal(1, metadata.IntegrityWarningCount);
        Assert.Contains("Futan", metadata.Columns.AnalysisData);
        Assert.Contains(PastRaceColumnKeys.GetPastNKey(PastRaceColumnKeys.Rank, 1), metadata.Columns.AnalysisData);

        // The data-set list shows the file with its metadata, and deletes it.
        var list = new DatasetListManager();
        // The directory holds only this test's output, so exactly one item is listed.
        list.LoadDatasets(db.Directory);
        var item = Assert.Single(list.Datasets);
        // RecordCount is read as zero at first, so the test polls up to 100 times at 50 ms each,
        // about 5 seconds, until it is non-zero.
        for (var i = 0; i < 100 && item.RecordCount == 0; i++) await Task.Delay(50);
        Assert.Equal((expected.Count, 1), (item.RecordCount, item.IntegrityWarningCount));
        // An item that is not in the loaded list, pointing at a temp-folder path this test never
        // wrote, yields a failed result.
        Assert.False(list.DeleteDatasets([new DatasetItem { FileName = "x", FilePath = Path.Combine(Path.GetTempPath(), "x.oaidata") }],
            db.Directory)[0].Result.IsSuccess);
        list.SelectedDataset = item;
        Assert.True(list.DeleteSelected(db.Directory));
        Assert.Empty(list.Datasets);
        Assert.False(File.Exists(result.FilePath));

        // The stats use a fresh config without the past-race option, so only the deleted entry is
        // missing, giving the placed count minus 1.
        var stats = await new DatasetGenerationService(db.Services).ComputeStatsAsync(HorseConfig("stats"));
        Assert.Equal(placed.Count - 1, stats.TrainRecordCount);
        // The sample's Futan values are divided by 10 to give the expected mean, checked to six
        // decimal places.
        var futan = placed.Where(se => se.GetProperty("Id").GetString() != Str(earlier, "Id")).Select(se => se.GetProperty("Futan").GetInt32() / 10.0);
        Assert.Equal(futan.Average(), stats.ColumnStats["Futan"].Mean!.Value, 6);
    }

    /// <summary>
    /// Each sample file is a JSON array of records, named by its record kind.
    /// </summary>
    private static List<JsonElement> Sample(string kind) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(FindSampleData(), kind + ".json"))).RootElement.EnumerateArray().ToList();

    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public async Task A_derived_feature_is_computed_into_each_row()
    {
        await using var db = await SampleRaceDb.CreateAsync();
        var config = HorseConfig("derived");
        config.DerivedFeatures = new FeatureSpecSet
        {
            Name = "test",
            Specs =
            [
                new DerivedFeatureSpec
                {
                    // Futan minus Umaban for each row, checked against the same row's two source
                    // features to six decimal places.
                    Id = "futan_minus_umaban", Name = "futan_minus_umaban", Operator = DerivedFeatureOperator.Arithmetic,
                    Arithmetic = new ArithmeticBlockConfig { LeftColumnKey = "Futan", RightColumnKey = "Umaban", Operation = ArithmeticKind.Subtract },
                },
            ],
        };

        var (_, metadata, rows) = await GenerateAsync(db, config);

        Assert.Contains("futan_minus_umaban", metadata.Columns.AnalysisData);
        Assert.All(rows, r => Assert.Equal(
            Convert.ToDouble(r.Features["Futan"]) - Convert.ToDouble(r.Features["Umaban"]),
            Convert.ToDouble(r.Features["futan_minus_umaban"]), 6));
    }

    [Fact]
    public async Task An_imported_csv_feature_is_stored_and_joined_to_its_horses()
    {
        await using var db = await SampleRaceDb.CreateAsync();
        // Three distinct horses get the values 1.5, 2.5 and 3.5 by position, which the final check
        // recovers through IndexOf.
        var horses = Sample("SE").Select(se => Str(se, "KettoNum")).Distinct().Take(3).ToList();
        var csv = Path.Combine(db.Directory, "speed.csv");
        File.WriteAllLines(csv, ["KettoNum,speed", .. horses.Select((k, i) => $"{k},{i + 1}.5")]);

        var read = await new ImportedFeatureCsvReader().ReadRowsAsync(csv, new CsvImportMapping
        {
            JoinKind = ImportedFeatureJoinKind.Horse, KettoNumColumn = "KettoNum", ValueColumn = "speed",
        });
        // Read errors are joined into the assertion message, so a failed mapping shows why it
        // failed.
        Assert.True(read.Success, string.Join("/", read.Errors));
        var definition = new ImportedFeatureDefinition { Id = "imp_speed", Name = "speed", JoinKind = ImportedFeatureJoinKind.Horse };
        Assert.Empty(new ImportedFeatureDefinitionValidator().Validate(definition));
        var store = db.CreateImportedFeatureStore();
        await store.ImportAsync(definition, read.Rows);
        // A RowCount of 3 shows that every CSV row was stored under the definition.
        Assert.Equal(3, (await store.GetDefinitionAsync("imp_speed"))!.RowCount);

        var config = HorseConfig("imported");
        config.ImportedFeatures = new ImportedFeatureSet { Definitions = [definition] };
        var (_, metadata, rows) = await GenerateAsync(db, config, store);

        Assert.Contains("imp_speed", metadata.Columns.AnalysisData);
        // Rows without an imported value are left out of the check, and at least one row must
        // carry a value.
        var joined = rows.Where(r => r.Features.GetValueOrDefault("imp_speed") != null).ToList();
        Assert.NotEmpty(joined);
        Assert.All(joined, r => Assert.Equal(
            horses.IndexOf((string)r.Identifiers["KettoNum"]!) + 1.5, Convert.ToDouble(r.Features["imp_speed"]), 6));
    }

    [Fact]
    public async Task Turf_only_in_the_wizard_narrows_its_race_count_and_the_rows_generated()
    {
        using var folder = new ProgramFolder();
        await using var services = AppServices.Build(folder.Root).BuildServiceProvider();
        // Syncs the Race data spec into the program's own race DB in one session, calling Complete
        // before the session is disposed.
        await using (var session = services.GetRequiredService<JvLinkCoreClient>().BeginSyncSession())
        {
            Assert.True((await session.SyncAsync(JvDataSpec.Race, new SyncOptions("00000000000000", 4))).Success);
            session.Complete();
        }
        var generation = services.GetRequiredService<IDatasetGenerationService>();
        var config = HorseConfig("filter");
        // Step 2 as the wizard's step factory makes it; the wizard writes the filters into the config on Next.
        using var step2 = new Step2DataFilterViewModel(config, services.GetRequiredService<IRaceDataService>(), generation);
        await step2.InitializeAsync();
        // The unfiltered count is taken before any filter change and later compared with the
        // number of RA records in the sample.
        var allCount = step2.MatchingRaceCount;
        var all = await generation.GenerateOaiDataAsync(config, folder.PathOf("all.oaidata"));

        step2.Surface.IncludeDirt = false;
        step2.Surface.IncludeSteeplechase = false;
        // Changing a surface option starts a recount. The loop waits until IsCountLoading clears
        // and fails after 10 seconds.
        for (var waited = 0; step2.IsCountLoading; waited += 20)
        {
            Assert.True(waited < 10000);
            await Task.Delay(20);
        }
        // UpdateConfig writes the step's filters into config, so generating again from the same
        // config is narrowed to turf.
        step2.UpdateConfig();
        var turf = await generation.GenerateOaiDataAsync(config, folder.PathOf("turf.oaidata"));

        // Turf races are those whose TrackCd parses to a value from 10 through 22. Both the step's
        // count and the generated race ids must match this set exactly.
        var turfRaces = Sample("RA").Where(ra => int.Parse(Str(ra, "TrackCd")) is >= 10 and <= 22).Select(ra => Str(ra, "Id")).ToHashSet();
        Assert.Equal((Sample("RA").Count, turfRaces.Count), (allCount, step2.MatchingRaceCount));
        await using var reader = new OaiDataReader();
        Assert.Equal(allCount, (await reader.ReadAllAsync(all.FilePath)).Rows.Select(r => r.RaceId).Distinct().Count());
        Assert.Equal(turfRaces.Order(), (await reader.ReadAllAsync(turf.FilePath)).Rows.Select(r => r.RaceId).Distinct().Order());
    }

    internal static string FindSampleData()
    {
        // Same upward search as RaceDb's, but internal so other classes in the test assembly can
        // call it.
        for (var d = new DirectoryInfo(System.AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "stubs", "JvLinkWrapper", "sample-data");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("stubs/JvLinkWrapper/sample-data");
    }
}
