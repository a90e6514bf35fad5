/*
 * Two tests build the real service container over a temporary program folder, register an inline
 * dispatcher, and assemble the training page's parts by hand from it. The first drives the setup
 * wizard from an empty state to its confirmation step, checking that Next stays blocked until a
 * data set is chosen and then passes once a target and trainer are set. The second wires the
 * execution controller with a dialog stub, makes the split invalid and starts training, expecting
 * the single split-validation message and an untouched training-result flag. In both tests, the
 * instances the test mutates are the same ones handed to the wizard or controller, so its
 * selections reach them directly.
 */
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Tests.Shell;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.Training.Components;
using GalreMex.ViewModels.Training.Components.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.Threading;

namespace GalreMex.Tests.Training;

/// <summary>
/// 学習ページの設定ウィザード（TrainingSetupWizard）と学習開始（TrainingExecutionController）を、TrainingTabViewModel と同じく起動時のコンテナのマネージャーから組み立てて進める。
/// </summary>
public class TrainingSetupWizardTests
{
    [Fact]
    public void NextWaitsForADataSetAndWithTargetAndTrainerReachesConfirmation()
    {
        using var folder = new ProgramFolder();
        var collection = folder.BuildServicesWithTrainingStoresHere();
        // Added before BuildServiceProvider so every service resolving IDispatcher, and the
        // hand-built TargetSelectionManager, get this dispatcher.
        collection.AddSingleton<IDispatcher, InlineDispatcher>();
        using var services = collection.BuildServiceProvider();
        var data = services.GetRequiredService<IOaiDataFileManager>();
        // Built with the same data manager the wizard receives, so target and data state stay tied
        // to one selection.
        var target = new TargetSelectionManager(services.GetRequiredService<IDataPreparationService>(), services.GetRequiredService<IDispatcher>(), data);
        var trainer = services.GetRequiredService<ITrainerSelectionManager>();
        using var wizard = new TrainingSetupWizard(data, target, trainer, new TrainingRunSettingsManager(services.GetRequiredService<IDatasetSplitSettingsManager>()));

        // With no data set selected, the wizard must refuse to advance and explain that step 1 is
        // pending.
        Assert.False(wizard.NextCommand.CanExecute(null));
        Assert.Equal("データセットを選択してください（ステップ1）。", wizard.NavigationMessage);

        // The choices the page makes from a chosen data set: its targets, then the trainers of the target's task.
        data.SelectedFile = new DatasetItem { FileName = "sample.oaidata", FilePath = folder.PathOf("sample.oaidata"), DataGranularity = DataGranularity.Horse };
        // Targets are filled explicitly for Horse granularity before one is picked from the list.
        target.UpdateAvailableTargetTypes(DataGranularity.Horse);
        target.SelectedTargetType = target.AvailableTargetTypes.Single(t => t.TargetType == TargetType.Top3Binary);
        var trainers = services.GetRequiredService<ITrainerRegistry>().GetByTaskType(TaskType.BinaryClassification)
            .Select(d => new TrainerItem { Definition = d }).ToList();
        // Gating can leave some trainers disabled, which is why the selection below takes the
        // first enabled one.
        TrainingExecutionController.ApplyCpuRuntimeGating(trainers);
        trainer.SetTrainers(trainers);
        trainer.SelectedTrainer = trainer.AvailableTrainers.First(t => t.IsEnabled);

        // Five presses move through steps 2 to 6; the navigation message is the failure text, so a
        // blocked step reports its reason.
        for (var step = 2; step <= 6; step++)
        {
            Assert.True(wizard.NextCommand.CanExecute(null), wizard.NavigationMessage);
            wizard.NextCommand.Execute(null);
        }
        Assert.True(wizard.IsConfirmationStep);
        Assert.Equal("6. 確認", wizard.Steps.Single(s => s.IsCurrent).Label);
        // Confirmation is the last step, so Next is disabled there.
        Assert.False(wizard.NextCommand.CanExecute(null));
    }

    [Fact]
    public async Task AStartRefusedForItsSplitKeepsTheUnsavedResult()
    {
        using var folder = new ProgramFolder();
        var collection = folder.BuildServicesWithTrainingStoresHere();
        collection.AddSingleton<IDispatcher, InlineDispatcher>();
        // Stub that accepts every confirmation and records warnings and errors in one list for the
        // final assertion.
        var dialogs = new ConfirmingDialogs();
        collection.AddSingleton<IDialogService>(dialogs);
        using var services = collection.BuildServiceProvider();
        // The page's parts: one instance each, handed to the controller as TrainingTabViewModel hands them.
        var data = services.GetRequiredService<IOaiDataFileManager>();
        var split = services.GetRequiredService<IDatasetSplitSettingsManager>();
        var trainer = services.GetRequiredService<ITrainerSelectionManager>();
        var models = services.GetRequiredService<ISavedModelManager>();
        var gpu = services.GetRequiredService<IGpuDeviceSettingsManager>();
        var transformation = services.GetRequiredService<ITransformationSettingsManager>();
        var target = new TargetSelectionManager(services.GetRequiredService<IDataPreparationService>(), services.GetRequiredService<IDispatcher>(), data);
        // ActivatorUtilities resolves any remaining constructor parameters from the container,
        // while the explicit arguments pass the shared page instances.
        var execution = ActivatorUtilities.CreateInstance<TrainingExecutionController>(services, data, split, trainer, models, gpu, transformation, target,
            new TrainingRunSettingsManager(split), new MemoryEstimationManager(gpu, transformation, split, data));

        data.SelectedFile = new DatasetItem { FileName = "sample.oaidata", FilePath = folder.PathOf("sample.oaidata"), DataGranularity = DataGranularity.Horse };
        target.UpdateAvailableTargetTypes(DataGranularity.Horse);
        target.SelectedTargetType = target.AvailableTargetTypes.Single(t => t.TargetType == TargetType.Top3Binary);
        trainer.SetTrainers([new TrainerItem { Definition = services.GetRequiredService<ITrainerRegistry>().GetAll().Single(d => d.Id == "lightgbm-binary") }]);
        trainer.SelectedTrainer = trainer.AvailableTrainers.Single();
        // An existing result is flagged so the test can show that a refused start leaves it in
        // place.
        models.HasTrainingResult = true;
        // A zero training ratio makes the split invalid.
        split.TrainRatio = 0f;

        // The command is still enabled; the refusal happens only while it executes.
        Assert.True(execution.StartTrainingCommand.CanExecute(null));
        await execution.StartTrainingCommand.ExecuteAsync(null);

        // The expected text comes from validating options with the same zero ratio, and exactly
        // one message must have been shown.
        Assert.Equal(new DatasetSplitOptions { TrainRatio = 0f }.Validate(), Assert.Single(dialogs.Warnings));
        Assert.True(models.HasTrainingResult);
    }

    private sealed class ConfirmingDialogs : IDialogService
    {
        public List<string> Warnings { get; } = [];
        public bool Confirm(string message, string title) => true;
        public void ShowError(string message, string title) => Warnings.Add(message);
        public void ShowWarning(string message, string title) => Warnings.Add(message);
        public void ShowInfo(string message, string title) { }
    }
}
