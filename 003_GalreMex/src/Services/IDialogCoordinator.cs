/*
 * Extends IUserInteraction with every dialog and window the view models open, so they never create
 * views directly. The wizard and feature dialogs are awaited as tasks. The nullable return types
 * of the feature, import and CSV file methods let those calls end with null instead of a result.
 * ShowFolderSelectionDialog and ShowSettingsWindow always return a value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.ViewModels.FeatureList;
using GalreMex.ViewModels.FeatureList.Wizard;

namespace GalreMex.Services;

/// <summary>
/// Dialog 群の UI 操作を抽象化するインターフェース。
/// ViewModel 層が Service 層を経由して Dialog を表示する際に使用する。
/// </summary>
public interface IDialogCoordinator : IUserInteraction
{
    void ShowMaintenanceMessage(string message, string title);

    /// <summary>
    /// OaiDataGenerationWizardDialog を表示し、WizardResult を返す。
    /// </summary>
    Task<WizardResult> ShowWizardDialogAsync();

    /// <summary>
    /// Takes the metadata of an existing dataset and, like ShowWizardDialogAsync, yields a
    /// WizardResult.
    /// </summary>
    Task<WizardResult> ShowRegenerateWizardDialogAsync(OaiDataMetadata metadata);
    void ShowAboutDialog(string version, string comBridgeRouteDescription);
    string ShowFolderSelectionDialog(string currentFolder);
    void ShowDatasetViewer(string filePath);
    void ShowHelpWindow();
    void ShowFeedbackWindow();
    SettingsWindowOutcome ShowSettingsWindow();
    Task<DerivedFeatureSpec?> ShowFeatureWizardDialogAsync(FeatureWizardLaunchRequest request);
    Task<ImportedFeatureDefinition?> ShowImportedFeatureDefinitionDialogAsync(IReadOnlySet<string> knownIds);
    Task<ImportedFeatureImportResult?> ShowImportedFeatureImportDialogAsync(
        ImportedFeatureImportDialogLaunchRequest request);
    Task ShowImportedFeatureDetailDialogAsync(ImportedFeatureDefinition definition);
    string? ShowOpenCsvFileDialog();
    string? ShowSaveCsvFileDialog(string defaultFileName);
}
