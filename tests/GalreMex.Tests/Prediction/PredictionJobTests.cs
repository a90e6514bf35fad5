using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.License;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Inference;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Tests.Shell;
using GalreMex.ViewModels.Prediction.Components;
using JvLinkWrapper.Core;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Core.Services.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ML;

namespace GalreMex.Tests.Prediction;

/// <summary>
/// A day's prediction as the prediction tab runs it, on the start's container as a guest: the race list
/// (RaceListManager) takes the gate's race access, "all races" selects what it lets through, and
/// PredictionService scores those races with a LightGBM model trained on a data set of the sample races.
/// PredictionTabViewModel itself needs a WPF dispatcher, so the test joins the components it joins.
/// </summary>
public class PredictionJobTests
{
    [Fact]
    public async Task A_guest_predicts_only_the_allowed_races_of_the_day_and_gets_ranked_scores()
    {
        using var folder = new ProgramFolder();
        await using var services = folder.BuildServicesWithTrainingStoresHere().BuildServiceProvider();
        var gate = services.GetRequiredService<IFeatureGateService>();

        await using (var session = services.GetRequiredService<JvLinkCoreClient>().BeginSyncSession())
        {
            foreach (var spec in new[] { JvDataSpec.Race, JvDataSpec.Diff })
                Assert.True((await session.SyncAsync(spec, new SyncOptions("00000000000000", 4))).Success);
            session.Complete();
        }

        // Data set → training → saved model, through the program's services.
        var config = new ModelConfig
        {
            Name = "sample", DataGranularity = DataGranularity.Horse,
            Columns = new ColumnConfig { AnalysisData = ["Umaban", "Futan", "BaTaijyu", "SexCd"] },
        };
        var data = await services.GetRequiredService<IDatasetGenerationService>()
            .GenerateOaiDataAsync(config, folder.PathOf("sample.oaidata"));
        Assert.True(data.Success, data.ErrorMessage);
        var trained = await services.GetRequiredService<ITrainingService>().TrainFromOaiDataAsync(new TrainingConfig
        {
            TrainerId = "lightgbm-binary", TaskType = TaskType.BinaryClassification, TargetType = TargetType.Top3Binary,
            ModelConfigName = "sample", MaxDegreeOfParallelism = 1,
            TuningConfig = new HyperparameterSearchConfig { EnableTuning = false },
        }, data.FilePath, new DatasetSplitOptions(), null);
        Assert.True(trained.IsSuccess, trained.ErrorMessage);
        var r = trained.Value;
        var storage = services.GetRequiredService<IModelStorageService>();
        Assert.True((await storage.SaveModelAutoAsync(new MLContext(), r.Model!, r.Schema!, new SavedModelInfo
        {
            Name = "sample", TrainerId = r.TrainerId, TaskType = r.TaskType, TargetType = r.TargetType,
            ScoreDirection = r.ScoreDirection, FeatureColumns = r.FeatureColumns, LabelColumn = r.LabelColumnName,
            Parameters = r.FinalParameters,
        }, r.TransformationStats)).IsSuccess);
        var model = Assert.Single(storage.GetAllSavedModels());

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
