/*
 * UI prompts for the services: progress, setup year and maintenance dialogs, re-setup and cleanup
 * confirmations, plain messages and JV-Link errors.
 */
using Nordatra.WpfFoundation.ViewModels;

namespace GalreMex.Services;

public interface IUserInteraction
{
    /// <summary>
    /// Returns a nullable bool, in the way WPF ShowDialog does.
    /// </summary>
    Task<bool?> ShowProgressDialogAsync(ProgressWindowViewModel progressViewModel);
    /// <summary>
    /// Each tuple pairs the confirmed flag with the choices made in the dialog.
    /// </summary>
    Task<(bool confirmed, int year)> ShowSetupYearSelectionDialogAsync();
    Task<(bool confirmed, MaintenanceOperation operation, int year)> ShowSetupMaintenanceDialogAsync();
    Task<bool> ShowReSetupUnnecessaryWarningDialogAsync(int existingYear, int selectedYear);
    Task<bool> ShowCleanupTemporaryRecordsConfirmDialogAsync();
    void ShowMessage(string message, string title);
    Task ShowJvLinkErrorAsync(int? errorCode, string message, string title);
}
