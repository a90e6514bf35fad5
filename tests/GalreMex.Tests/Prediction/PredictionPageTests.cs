using GalreMex.Services;
using GalreMex.Services.Voting;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.Tests.Shell;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;
using JvLinkWrapper.Models;
using Microsoft.Extensions.DependencyInjection;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;

namespace GalreMex.Tests.Prediction;

/// <summary>
/// The prediction page (PredictionTabViewModel) on the start's container as a guest, with the UI services
/// that App adds in their non-WPF form: a dispatcher that runs at once, dialogs that decline, and the
/// program's own window factory.
/// </summary>
public class PredictionPageTests
{
    internal static ServiceProvider PageServices(ProgramFolder folder)
    {
        var collection = folder.BuildServicesWithTrainingStoresHere();
        collection.AddSingleton<IDispatcher, InlineDispatcher>();
        collection.AddSingleton<IDialogService, DecliningDialogs>();
        collection.AddSingleton<IWindowFactory>(sp => new WindowFactory(sp));
        return collection.BuildServiceProvider();
    }

    /// <summary>Made as the container makes it, but not owned by it: disposing the tab stops a DispatcherTimer (WPF).</summary>
    internal static PredictionTabViewModel Page(IServiceProvider services) =>
        ActivatorUtilities.CreateInstance<PredictionTabViewModel>(services);

    [Fact]
    public async Task A_guest_chooses_another_day_on_the_page_and_predicts_the_races_it_allows()
    {
        using var folder = new ProgramFolder();
        await using var services = PageServices(folder);
        var model = await SampleModel.SyncAndTrainAsync(services, folder);
        var page = Page(services);
        await page.InitializeAsync();
        Assert.Equal(model.Name, page.ModelSelector.SelectedModel?.Name);
        // A reload of the model list brings new instances; the selection moves to the listed one.
        services.GetRequiredService<GalreMex.Services.Training.IModelCatalog>().Refresh();
        Assert.Contains(page.ModelSelector.SelectedModel, page.ModelSelector.SavedModels);

        // The day box of the year/venue bar; the page loads the chosen day in the background.
        page.RaceList.SelectedDate = page.RaceList.FilterYearDates.Single(d => d.Date == new DateTime(2025, 10, 11));
        for (var waited = 0; !page.PredictionStatus.StartsWith("10/11 "); waited += 20)
        {
            Assert.True(waited < 10000, page.PredictionStatus);
            await Task.Delay(20);
        }

        var races = page.RaceList.Races;
        Assert.Equal(12, races.Count);
        Assert.All(races, r => Assert.Equal(20251011, r.RaceData.RaceDate));
        // The guest's races of the day, as on the opening day (see GuestRaceRuleTests); the rest carry the lock's reason.
        var open = races.Where(r => !r.IsLockedByPlan).Select(r => r.RaceId).Order().ToList();
        Assert.Equal(["05-1", "05-4", "08-1", "08-3"], races.Where(r => !r.IsLockedByPlan).Select(r => $"{r.RaceData.JyoCd}-{r.RaceNum}").Order());
        Assert.All(races.Where(r => r.IsLockedByPlan),
            r => Assert.Equal(("🔒", "プラン制限により予想できません"), (r.ResultIcon, r.ResultTooltip)));

        page.AutoPredictChecked = true;
        Assert.Equal(open, page.RaceList.GetSelectedRAs().Select(r => r.Id).Order());
        var navigationRequeried = false;
        page.Results.NavigateNextCommand.CanExecuteChanged += (_, _) => navigationRequeried = true;
        await page.PredictCommand.ExecuteAsync(null);

        var results = page.Results.GetAllResults();
        Assert.Equal(open, results.Select(r => r.RaceId).Order());
        Assert.All(results, r => Assert.True(r.IsSuccess, r.ErrorMessage));
        Assert.All(races.Where(r => !r.IsLockedByPlan), r => Assert.Equal("✓", r.ResultIcon));
        // The result arrows are told to look again, so the buttons step through the four results.
        Assert.True(navigationRequeried);

        // Clicking another predicted race in the list shows its result.
        var other = races.First(r => !r.IsLockedByPlan && r.RaceId != page.Results.CurrentResult?.RaceId);
        page.RaceList.SelectRaceForDisplay(other);
        Assert.Equal(other.RaceId, page.Results.CurrentResult?.RaceId);

        // A flatter calibration reshapes the shown probabilities of that result at once, without predicting again.
        var shown = page.Results.CurrentResult;
        var favourite = page.Results.HorsePredictions.Max(h => h.NormalizedProbability);
        page.Calibration.Temperature = 2.0;
        Assert.Same(shown, page.Results.CurrentResult);
        Assert.True(page.Results.HorsePredictions.Max(h => h.NormalizedProbability) < favourite);
    }

    [Fact]
    public void Voting_from_the_page_stops_at_the_gate_with_its_message()
    {
        using var folder = new ProgramFolder();
        using var services = PageServices(folder);
        var page = Page(services);
        var gate = services.GetRequiredService<ManualVotingContext>().EvaluateGate();

        page.ExecuteVoteCommand.Execute(null);

        Assert.False(gate.IsAvailable);
        Assert.Equal(VotingGate.NotProPlanReason, page.VotingStatus);
        Assert.False(page.HasPendingVoteFlow);
    }

    [Fact]
    public void While_predicting_the_page_covers_itself_until_a_result_is_shown_and_then_keeps_the_result()
    {
        using var folder = new ProgramFolder();
        using var services = PageServices(folder);
        var page = Page(services);

        page.Progress.Start();
        Assert.Equal((true, false), (page.IsLoading, page.IsPreparingNextPrediction));
        page.Results.UpdateResult(new PredictionResult { RaceId = "2025101105040101", IsSuccess = true });
        Assert.Equal((false, true), (page.IsLoading, page.IsPreparingNextPrediction));
        page.Progress.Complete();
        Assert.Equal((false, false), (page.IsLoading, page.IsPreparingNextPrediction));
    }

    [Fact]
    public void The_bar_offers_the_years_of_the_race_days_picks_a_day_of_the_chosen_year_and_filters_by_venue()
    {
        var list = new RaceListManager();
        var requested = new List<DateTime>();
        list.DateSelectionRequested = d => { requested.Add(d.Date); return Task.CompletedTask; };
        list.SetAvailableDates([new(2024, 6, 1), new(2024, 12, 28), new(2025, 10, 4), new(2025, 10, 12)]);
        Assert.Equal([2025, 2024], list.YearOptions);

        // The page's own navigation sets the day silently; the year follows it.
        list.SetSelectedDateSilently(list.AvailableDates.Single(d => d.Date == new DateTime(2025, 10, 4)));
        Assert.Equal(2025, list.SelectedFilterYear);
        Assert.Equal([new(2025, 10, 12), new(2025, 10, 4)], list.FilterYearDates.Select(d => d.Date));
        Assert.Empty(requested);

        // Another year: its day is chosen as the page's navigation chooses (a past year gives its last day).
        list.SelectedFilterYear = 2024;
        Assert.Equal([new DateTime(2024, 12, 28)], requested);
        Assert.Equal(new DateTime(2024, 12, 28), list.SelectedDate?.Date);
        Assert.Equal([new(2024, 12, 28), new(2024, 6, 1)], list.FilterYearDates.Select(d => d.Date));

        // The venue box: all venues first, then the day's; a venue the next day lacks shows all of that day.
        list.CourseColumns.Add(new CourseRaceColumn("05"));
        list.CourseColumns.Add(new CourseRaceColumn("08"));
        Assert.Equal(["全会場", "東京", "京都"], list.VenuesForFilter.Select(v => v.Name));
        list.SelectedFilterVenue = list.VenuesForFilter[2];
        Assert.Equal(["京都"], list.FilteredVenues.Select(v => v.DisplayName));
        list.CourseColumns.RemoveAt(1);
        Assert.Equal(["東京"], list.FilteredVenues.Select(v => v.DisplayName));
    }

    [Fact]
    public void A_race_row_puts_its_distance_in_the_nearest_column_and_its_state_in_the_result_column()
    {
        static RaceListItem Race(int kyori) => new(new RA { Id = "2025101105040101", Kyori = kyori, TrackCd = "23" });
        static int Column(RaceListItem r) => Array.FindIndex([r.Cell10, r.Cell15, r.Cell20, r.Cell25], c => c.Item == r);
        Assert.Equal([0, 0, 1, 2, 3, 3], new[] { 1000, 1249, 1250, 2249, 2250, 3600 }.Select(k => Column(Race(k))));
        Assert.Equal("ダ1400m", Race(1400).Cell15.Text);
        Assert.Equal(RaceListCell.Empty, Race(1400).Cell10);

        var race = Race(1400);
        Assert.Equal(("", null, "White"), (race.ResultIcon, race.ResultTooltip, race.RowBackgroundBrush));
        var changed = new List<string?>();
        race.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        race.IsSelected = true;
        race.IsPredicted = true;
        race.HeatLevel = 3;
        Assert.Contains(nameof(RaceListItem.Cell15), changed);
        Assert.Equal(("✓", race.StatisticsDisplay), (race.ResultIcon, race.ResultTooltip));
        Assert.Equal(("#FFCDD2", true), (race.Cell15.Background, race.Cell15.HasDot));

        race.IsLockedByPlan = true;
        Assert.Equal(("🔒", "プラン制限により予想できません", "#EEEEEE"), (race.ResultIcon, race.ResultTooltip, race.RowBackgroundBrush));
        race.IsCancelled = true;
        Assert.Equal(("×", "レース中止"), (race.ResultIcon, race.ResultTooltip));
    }

    private sealed class DecliningDialogs : IDialogService
    {
        public bool Confirm(string message, string title) => false;
        public void ShowError(string message, string title) { }
        public void ShowWarning(string message, string title) { }
        public void ShowInfo(string message, string title) { }
    }
}
