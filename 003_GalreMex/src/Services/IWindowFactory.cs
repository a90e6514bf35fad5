/*
 * Creates the application's windows, dialogs and view models. Many screens come in pairs: a
 * Create...ViewModel method builds the view model, and the matching window or dialog method takes
 * it, so the view model has to be created first. Other factories take a domain object such as a
 * Run, a SavedModelInfo or an ImportedFeatureDefinition, or no argument at all. The file also
 * declares SettingsWindowOutcome, which tells whether the settings window closed without saving or
 * asked the app to shut down and apply an update.
 */
using System.Windows;
using Nordatra.WpfFoundation.ViewModels;
using Nordatra.WpfFoundation.Views;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Training.DataPreparation.Models;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Runs;
using GalreMex.Services.WeeklyPrediction.Models;
using GalreMex.ViewModels;
using GalreMex.ViewModels.Feedback;
using GalreMex.ViewModels.FeatureList;
using GalreMex.ViewModels.FeatureList.Wizard;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Shared;
using GalreMex.ViewModels.Training;
using GalreMex.ViewModels.TransformedData;
using GalreMex.ViewModels.Voting;
using GalreMex.ViewModels.Win5;
using GalreMex.ViewModels.Wizard;
using GalreMex.Views;
using GalreMex.Views.Backtest;
using GalreMex.Views.Feedback;
using GalreMex.Views.FeatureList;
using GalreMex.Views.FeatureList.Wizard;
using GalreMex.Views.Help;
using GalreMex.Views.License;
using GalreMex.Views.Prediction;
using GalreMex.Views.Shared;
using GalreMex.Views.Training;
using GalreMex.Views.TransformedData;
using GalreMex.Views.Voting;
using GalreMex.Views.Win5;
using GalreMex.Views.Wizard;

namespace GalreMex.Services;

public interface IWindowFactory
{
    RunDetailDialog CreateRunDetailDialog(Run run);
    /// <summary>
    /// The only method here that returns the plain Window type rather than a concrete window class.
    /// </summary>
    Window CreateExperimentManagerWindow(TrainingTabViewModel viewModel);
    AddExpectedValueStrategyDialog CreateAddExpectedValueStrategyDialog();
    AddKellyStrategyDialog CreateAddKellyStrategyDialog();
    SetupYearSelectionDialog CreateSetupYearSelectionDialog();
    SetupMaintenanceDialog CreateSetupMaintenanceDialog();
    WizardWindow CreateWizardWindow(WizardViewModel viewModel);
    ProgressWindow CreateProgressWindow(ProgressWindowViewModel viewModel);
    ProgressWindowViewModel CreateProgressWindowViewModel();
    /// <summary>
    /// Pairs with CreateDatasetViewerViewModel, which builds this window's view model from a file
    /// path.
    /// </summary>
    DatasetViewerWindow CreateDatasetViewerWindow(DatasetViewerViewModel viewModel);
    DatasetViewerViewModel CreateDatasetViewerViewModel(string filePath);
    WizardViewModel CreateWizardViewModel();
    /// <summary>
    /// Overload that opens the wizard on an existing ModelConfig instead of with no config.
    /// </summary>
    WizardViewModel CreateWizardViewModel(ModelConfig.Models.ModelConfig existingConfig);
    /// <summary>
    /// This window takes a TransformedDataResult directly, while its view model has its own
    /// parameterless factory.
    /// </summary>
    TransformedDataViewerWindow CreateTransformedDataViewerWindow(TransformedDataResult result);
    TransformedDataViewerViewModel CreateTransformedDataViewerViewModel();
    ExpectedValueWindow CreateExpectedValueWindow();
    /// <summary>
    /// raceStartTimeProvider and modelName are optional; the provider maps a string and a
    /// PredictionResult to a nullable DateTime.
    /// </summary>
    EdgeFinderWindow CreateEdgeFinderWindow(
        SavedModelInfo model,
        Func<string, PredictionResult, DateTime?>? raceStartTimeProvider = null,
        string? modelName = null
    );
    ModelDetailWindow CreateModelDetailWindow(SavedModelInfo model);
    ModelPickerWindow CreateModelPickerWindow(ModelPickerRequest request);
    EventLogWindow CreateEventLogWindow(PredictionTabViewModel viewModel);
    HelpWindow CreateHelpWindow();
    FeedbackWindow CreateFeedbackWindow(FeedbackWindowViewModel viewModel);
    FeedbackWindowViewModel CreateFeedbackWindowViewModel();
    /// <summary>
    /// The horse detail and Win5 combination windows are created without arguments.
    /// </summary>
    Views.HorseDetail.HorseDetailWindow CreateHorseDetailWindow();
    Views.Win5.Win5CombinationWindow CreateWin5CombinationWindow();
    /// <summary>
    /// When refreshCallback is given, it receives an IProgress&lt;string&gt; and produces a fresh
    /// TodayListSnapshot asynchronously.
    /// </summary>
    Views.Prediction.TodayListWindow CreateTodayListWindow(
        ViewModels.Prediction.Components.TodayListSnapshot list,
        Func<IProgress<string>, Task<ViewModels.Prediction.Components.TodayListSnapshot>>? refreshCallback = null
    );
    SettingsWindow CreateSettingsWindow(SettingsWindowViewModel viewModel);
    /// <summary>
    /// The settings view model is built from an AppSettings instance and then passed to
    /// CreateSettingsWindow.
    /// </summary>
    SettingsWindowViewModel CreateSettingsWindowViewModel(AppSettings settings);
    AccountWindow CreateAccountWindow();
    FeatureWizardViewModel CreateFeatureWizardViewModel(FeatureWizardLaunchRequest request);
    FeatureWizardWindow CreateFeatureWizardWindow(FeatureWizardViewModel viewModel);
    /// <summary>
    /// The imported feature dialogs follow the view-model-first pattern, and each
    /// Create...ViewModel result is the argument to the matching dialog method.
    /// </summary>
    ImportedFeatureDefinitionDialogViewModel CreateImportedFeatureDefinitionDialogViewModel(
        IReadOnlySet<string> knownIds
    );
    ImportedFeatureDefinitionDialog CreateImportedFeatureDefinitionDialog(
        ImportedFeatureDefinitionDialogViewModel viewModel
    );
    ImportedFeatureImportDialogViewModel CreateImportedFeatureImportDialogViewModel(
        ImportedFeatureImportDialogLaunchRequest request
    );
    ImportedFeatureImportDialog CreateImportedFeatureImportDialog(
        ImportedFeatureImportDialogViewModel viewModel
    );
    /// <summary>
    /// The detail view model is built for one ImportedFeatureDefinition before the detail window
    /// that shows it.
    /// </summary>
    ImportedFeatureDetailViewModel CreateImportedFeatureDetailViewModel(ImportedFeatureDefinition definition);
    ImportedFeatureDetailWindow CreateImportedFeatureDetailWindow(
        ImportedFeatureDetailViewModel viewModel
    );
    /// <summary>
    /// These voting windows take view models for which this interface declares no Create method.
    /// </summary>
    VoteConfirmationWindow CreateVoteConfirmationWindow(VoteConfirmationViewModel viewModel);
    BetSlipWindow CreateBetSlipWindow(BetSlipViewModel viewModel);
    Win5VoteConfirmationWindow CreateWin5VoteConfirmationWindow(Win5VoteConfirmationViewModel viewModel);
    /// <summary>
    /// The schedule window and the event log window both take the shared PredictionTabViewModel.
    /// </summary>
    RaceScheduleWindow CreateRaceScheduleWindow(PredictionTabViewModel viewModel);
}

/// <summary>設定画面の終了種別。</summary>
public enum SettingsWindowOutcome
{
    /// <summary>キャンセルもしくはウィンドウを閉じた（保存は行わない）。</summary>
    Closed,

    /// <summary>アップデート適用ボタン押下で保存確定、アプリ終了・更新適用を要求。</summary>
    AppShuttingDown,
}
