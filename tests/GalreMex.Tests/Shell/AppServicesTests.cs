/*
 * Checks how AppServices loads settings from a program folder and builds the container. It covers
 * the JvLinkCoreOptions paths, the user settings file, the registered trainers and pipeline
 * services, and how the bitness preference picks the COM bridge route. It also covers how
 * LoadSettings puts user settings over program settings and migrates a legacy file. Each test gets
 * its own ProgramFolder, and whatever it writes there before Build or LoadSettings is what gets
 * loaded.
 */
using GalreMex.Services;
using GalreMex.Services.GpuPlugin;
using GalreMex.Services.Pipeline;
using GalreMex.Services.Telemetry;
using GalreMex.Services.Training.Labeling;
using GalreMex.Services.Training.Splitting;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.Voting;
using JvLinkWrapper.Core;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.Shell;

public class AppServicesTests
{
    [Fact]
    public void The_start_builds_the_container_from_the_program_settings_and_resolves_the_job_services()
    {
        using var folder = new ProgramFolder();

        using var services = AppServices.Build(folder.Root).BuildServiceProvider();

        // The JV-Link stand-in reads the sample data beside the program and writes the race DB there.
        var jvLink = services.GetRequiredService<JvLinkCoreOptions>();
        Assert.Equal(folder.PathOf("sample-data"), jvLink.DataDirectory);
        Assert.Equal(Path.Combine(folder.Root, "data", "race.db"), jvLink.DatabaseFilePath);
        Assert.True(Directory.Exists(Path.Combine(folder.Root, "data")));
        Assert.Equal(folder.PathOf("user-settings.json"), services.GetRequiredService<IAppContext>().UserSettingsFilePath);

        // Servers are the stand-in on this machine.
        var settings = services.GetRequiredService<AppSettings>();
        Assert.Equal("http://localhost:54100", settings.License.SupabaseUrl);
        Assert.Equal("http://localhost:54100/feedback", settings.Feedback.GasWebAppUrl);

        // Trainers of both providers: ML.NET (004) and TorchSharp (005).
        var trainers = services.GetRequiredService<ITrainerRegistry>().GetAll().Select(t => t.Id).ToList();
        // Trainers are found by their id strings, so renaming either id fails this test.
        Assert.Contains("lightgbm-binary", trainers);
        Assert.Contains("torchsharp-mlp-binary", trainers);
        // Labelers and splitters are registered as collections; at least one of each must be
        // present.
        Assert.NotEmpty(services.GetServices<ILabeler>());
        Assert.NotEmpty(services.GetServices<ISplitter>());
        Assert.NotNull(services.GetRequiredService<IPipelineConfigService>());

        Assert.NotNull(services.GetRequiredService<IGpuPluginManager>());
        Assert.NotNull(services.GetRequiredService<ITelemetryClient>());
        Assert.NotNull(services.GetRequiredService<IJvLinkAvailability>());
    }

    [Theory]
    [InlineData("PreferX86", "sample-data", "x86")]
    [InlineData("PreferX64", "sample-data", "x64")]
    [InlineData("PreferX64", "", null)]
    public void The_bitness_chosen_in_the_user_settings_is_the_route_jv_link_takes_once_it_initialises(
        string preference, string dataDirectory, string? route)
    {
        using var folder = new ProgramFolder();
        // The $$ raw string takes interpolation holes in double braces, so the single braces stay
        // literal JSON.
        File.WriteAllText(folder.PathOf("user-settings.json"),
            $$"""{ "JvLink": { "BitnessPreference": "{{preference}}" }, "Paths": { "JvLinkDataDirectory": "{{dataDirectory}}" } }""");
        using var services = AppServices.Build(folder.Root).BuildServiceProvider();

        // The start resolves JV-Link once, through its availability.
        Assert.Equal(route != null, services.GetRequiredService<IJvLinkAvailability>().IsAvailable);
        // SelectedComBridgeRoute is null when no route was chosen, so the conditional access
        // yields null for the third row.
        Assert.Equal(route, services.GetRequiredService<JvLinkCoreClient>().SelectedComBridgeRoute?.Bitness);
    }

    [Fact]
    public void Loading_takes_user_settings_over_the_program_settings_migrates_the_legacy_file_and_stops_voting()
    {
        using var folder = new ProgramFolder();
        // The legacy file carries voting, UI and licence sections; the assertions below show which
        // of them survive the migration.
        File.WriteAllText(folder.PathOf("appsettings.legacy.json"),
            """{ "Voting": { "Mode": "SemiAuto" }, "Ui": { "AccentColorId": "legacy" }, "License": { "WebBaseUrl": "x" } }""");

        // LoadSettings runs without building a container; the second tuple element is not needed
        // here.
        var (settings, _) = AppServices.LoadSettings(folder.Root);

        // Only user sections move; the legacy file goes once they are in user-settings.json.
        Assert.False(File.Exists(folder.PathOf("appsettings.legacy.json")));
        // The licence section is not copied into user-settings.json. WebBaseUrl keeps the program
        // setting rather than the legacy "x".
        Assert.DoesNotContain("License", File.ReadAllText(folder.PathOf("user-settings.json")));
        Assert.Equal("legacy", settings.Ui.AccentColorId);
        Assert.Equal("http://localhost:54100", settings.License.WebBaseUrl);
        // Voting always starts off, whatever the file says.
        Assert.Equal(VotingMode.Off, settings.Voting.Mode);
        // AutoVotingStaking is filled in even though neither settings file mentions it.
        Assert.NotNull(settings.AutoVotingStaking);
    }
}
