using GalreMex.Services.License;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Tests.Shell;
using GalreMex.ViewModels.Prediction.Components;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Services.Handlers;
using Microsoft.Extensions.DependencyInjection;

namespace GalreMex.Tests.Prediction;

/// <summary>
/// A day's prediction as the prediction tab runs it, on the start's container as a guest: the race list
/// (RaceListManager) takes the gate's race access, "all races" selects what it lets through, and
/// PredictionService scores those races with a LightGBM model trained on a data set of the sample races.
/// PredictionPageTests runs the page itself (PredictionTabViewModel).
/// </summary>
public class PredictionJobTests
{
    [Fact]
    public async Task A_guest_predicts_only_the_allowed_races_of_the_day_and_gets_ranked_scores()
    {
        using var folder = new ProgramFolder();
        await using var services = folder.BuildServicesWithTrainingStoresHere().BuildServiceProvider();
        var gate = services.GetRequiredService<IFeatureGateService>();

        var model = await SampleModel.SyncAndTrainAsync(services, folder);

        // The tab's race list for 2025-10-04 under the guest gate; "all races" selects what is open.
        var races = await services.GetRequiredService<IRaceDbQuery>().GetRacesByDateAsync("2025", 1004);
        var raceList = services.GetRequiredService<RaceListManager>();
        raceList.ShowRacesForDate(races, new DateTime(2025, 10, 4), null);
        raceList.ApplyRaceAccess(gate.RaceAccess);
        raceList.ToggleAllRacesCommand.Execute(null);
        var selected = raceList.GetSelectedRAs();

        // 05: 1R and 4R, 08: 1R and 3R (see GuestRaceRuleTests); the rest stay locked and unselected.
        Assert.Equal(["05-1", "05-4", "08-1", "08-3"], selected.Select(x => $"{x.JyoCd}-{x.RaceNum}").Order());
        Assert.All(raceList.Races.Where(i => !selected.Contains(i.RaceData)),
            i => Assert.Equal((true, false, "プラン制限により予想できません"), (i.IsLockedByPlan, i.IsSelected, i.GrayoutReason)));

        var rcvn = services.GetRequiredService<IRcvnSyncService>();
        var batch = await services.GetRequiredService<IPredictionService>()
            .GenerateBatchPredictionsAsync(model, selected, rcvn.GetRaceChanges);

        Assert.Equal(4, batch.SuccessCount);
        foreach (var result in batch.Results)
        {
            Assert.True(result.IsSuccess, result.ErrorMessage);
            var horses = result.Horses.OrderBy(h => h.PredictedRank).ToList();
            Assert.Equal(Enumerable.Range(1, horses.Count), horses.Select(h => h.PredictedRank));
            Assert.True(horses.Zip(horses.Skip(1)).All(p => p.First.Score >= p.Second.Score));
        }
    }
}
