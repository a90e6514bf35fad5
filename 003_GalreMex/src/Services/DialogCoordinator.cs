/*
 * Shows the application's modal dialogs, message boxes, file pickers and tool windows, each built
 * through the injected window factory and parented to whatever window the owner provider returns
 * at that moment. The Task-returning methods block on a modal ShowDialog and then return an
 * already completed task. That task carries the result captured from the view model's Completed
 * event. Message boxes pass through the shared notification gate. The settings flow runs apply,
 * save, failure rollback and restart decisions in a fixed order.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels;
using GalreMex.ViewModels.FeatureList;
using GalreMex.ViewModels.FeatureList.Wizard;
using GalreMex.ViewModels.Feedback;
using GalreMex.ViewModels.Wizard;
using GalreMex.Views;
using GalreMex.Views.Help;
using GalreMex.Services.DatasetGeneration.OaiData;
using Nordatra.WpfFoundation.Services;
using Nordatra.WpfFoundation.ViewModels;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.Services;

/// <summary>
/// ダイアログの汎用実装。
/// OwnerWindowResolver を使って、表示時に常に現在のオーナーを再解決する。
/// </summary>
public class DialogCoordinator : IDialogCoordinator, IUserInteraction
{
    /// <summary>
    /// Source of the view models and windows shown here; the common file and folder dialogs are the
    /// only ones created directly.
    /// </summary>
    private readonly IWindowFactory _windowFactory;
    /// <summary>
    /// Called anew for each dialog; ShowMessage and ShowDialogWithOwner fall back to ownerless
    /// overloads when it returns null.
    /// </summary>
    private readonly Func<Window?> _ownerWindowProvider;
    private readonly IAppContext _appContext;
    /// <summary>
    /// Passed to the settings view model when the settings window opens.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Optional; when null, JV-Link errors fall back to a plain information message.
    /// </summary>
    private readonly IJvLinkErrorPrompt? _jvLinkErrorPrompt;

    /// <summary>
    /// Taken from NotificationActivityGate.Shared, so every user of that shared instance sees the
    /// same notification activity.
    /// </summary>
    private readonly NotificationActivityGate _notificationGate = NotificationActivityGate.Shared;
    private readonly SingleInstanceWindow<HelpWindow> _helpWindow = new();
    /// <summary>
    /// Viewer windows keyed by full path, ignoring case, so paths that differ only in letter case
    /// map to one window.
    /// </summary>
    private readonly KeyedSingleInstanceWindow<string, DatasetViewerWindow> _datasetViewerWindows
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC last-write time of each file when its viewer was last shown or reused, keyed the same
    /// way as the windows; compared to detect regenerated files.
    /// </summary>
    private readonly Dictionary<string, DateTime> _datasetViewerWrittenAt
        = new(StringComparer.OrdinalIgnoreCase);

    public DialogCoordinator(
        IWindowFactory windowFactory,
        Func<Window?> ownerWindowProvider,
        IAppContext appContext,
        AppSettings settings,
        IJvLinkErrorPrompt? jvLinkErrorPrompt)
    {
        // Assigned without a null check because the prompt is optional.
        _jvLinkErrorPrompt = jvLinkErrorPrompt;
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        _ownerWindowProvider = ownerWindowProvider
            ?? throw new ArgumentNullException(nameof(ownerWindowProvider));
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    #region ウィザードダイアログ

    public Task<WizardResult?> ShowWizardDialogAsync()
    {
        var viewModel = _windowFactory.CreateWizardViewModel();
        return ShowWizardDialogCoreAsync(viewModel);
    }

    public Task<WizardResult?> ShowRegenerateWizardDialogAsync(
        OaiDataMetadata metadata)
    {
        // Rebuilds a model configuration from the stored metadata so the wizard opens with that
        // configuration.
        var config = metadata.ToModelConfig();
        var viewModel = _windowFactory.CreateWizardViewModel(config);
        return ShowWizardDialogCoreAsync(viewModel);
    }

    private Task<WizardResult?> ShowWizardDialogCoreAsync(WizardViewModel wizardViewModel)
    {
        // Set by the local handler below; stays null when the wizard closes without raising
        // Completed, which yields a null result.
        ModelConfig.Models.ModelConfig? completedConfig = null;
        Window? window = null;

        void OnWizardCompleted(object? sender, ModelConfig.Models.ModelConfig config)
        {
            completedConfig = config;
        }

        // Subscribed before the window is created so a completion raised at any point during the
        // modal loop is captured.
        wizardViewModel.Completed += OnWizardCompleted;

        try
        {
            window = _windowFactory.CreateWizardWindow(wizardViewModel);
            OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());

            // Blocks until the wizard closes, so the task returned below is already complete.
            window.ShowDialog();

            return Task.FromResult<WizardResult?>(completedConfig is null
                ? null
                : new WizardResult { Completed = true, Config = completedConfig });
        }
        catch
        {
            if (window is not null)
            {
                // Reached only when creating, parenting or showing failed; the window is closed
                // through the factory helper and the exception is rethrown unchanged.
                WindowFactory.CloseUnshownWindow(window);
            }
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so every call unsubscribes and disposes the view
            // model.
            wizardViewModel.Completed -= OnWizardCompleted;
            wizardViewModel.Dispose();
        }
    }

    #endregion

    #region 進捗ダイアログ

    public Task<bool?> ShowProgressDialogAsync(ProgressWindowViewModel progressViewModel)
    {
        var window = (Window)_windowFactory.CreateProgressWindow(progressViewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        // Returns the raw nullable ShowDialog result: true, false or null.
        return Task.FromResult(window.ShowDialog());
    }

    #endregion

    #region セットアップダイアログ

    public Task<(bool confirmed, int year)> ShowSetupYearSelectionDialogAsync()
    {
        var dialog = _windowFactory.CreateSetupYearSelectionDialog();
        OwnerWindowResolver.TrySetOwner(dialog, _ownerWindowProvider());

        var result = dialog.ShowDialog();
        // Only an explicit true counts as confirmation; false or null yields (false, 0) and the
        // selected year is not read.
        if (result == true)
        {
            return Task.FromResult((true, dialog.SelectedYear));
        }

        return Task.FromResult<(bool, int)>((false, 0));
    }

    public Task<(bool confirmed, MaintenanceOperation operation, int year)> ShowSetupMaintenanceDialogAsync()
    {
        var dialog = _windowFactory.CreateSetupMaintenanceDialog();
        OwnerWindowResolver.TrySetOwner(dialog, _ownerWindowProvider());

        var result = dialog.ShowDialog();
        if (result == true)
        {
            return Task.FromResult((true, dialog.SelectedOperation, dialog.SelectedYear));
        }

        // On cancel the operation is default(MaintenanceOperation) and the year is 0.
        return Task.FromResult<(bool, MaintenanceOperation, int)>((false, default, 0));
    }

    public Task<bool> ShowReSetupUnnecessaryWarningDialogAsync(int existingYear, int selectedYear)
    {
        var result = ShowMessage(
            $"既に{existingYear}年からセットアップ済みです。\n\n" +
            $"{selectedYear}年以降のセットアップは完了しているため、\n" +
            "処理済みのファイルはスキップされます。\n" +
            "（まだ取得していないファイルがあれば取得されます）\n\n" +
            "再セットアップを実行しますか？",
            "再セットアップ不要の警告",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Yes means run anyway; No or closing the box yields false.
        return Task.FromResult(result == MessageBoxResult.Yes);
    }

    public Task<bool> ShowCleanupTemporaryRecordsConfirmDialogAsync()
    {
        var result = ShowMessage(
            "確定済みレースの一時レコード（馬体重・天候馬場・出走取消・騎手変更・発走時刻変更・コース変更）を削除しますか？\n\n" +
            "※ 確定済みレースのデータのみが対象です。未確定レースのデータには影響しません。\n\n" +
            "半自動・全自動投票に使うデータの更新も待たされ、投票に影響します。\n" +
            "先に投票モードをOFFにし、投票の確認画面や実行中の投票がないことを確認してください。\n\n" +
            "削除とファイル縮小が完了するまで、速報・イベントの更新が止まります。\n" +
            "処理は途中で中止できません。開催中を避けて実行してください。\n\n" +
            "続けてデータベースのファイルを縮小します。数分以上かかる場合があります。\n" +
            "保存先と Windows の一時フォルダーがあるドライブに、DB サイズの最大 2 倍の空き容量が必要です。\n" +
            "縮小だけが失敗してもデータの削除は取り消されません。",
            "一時レコード削除の確認",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return Task.FromResult(result == MessageBoxResult.Yes);
    }

    #endregion

    #region IUserInteraction メソッドの実装

    public void ShowMessage(string message, string title)
    {
        // The gate stays entered while the message box is open and is released on dispose.
        using var notification = _notificationGate.Enter();
        ShowInformation(message, title);
    }

    public void ShowMaintenanceMessage(string message, string title)
    {
        // The modal is shown only when the gate grants a maintenance entry; otherwise only a log
        // line is written.
        if (_notificationGate.TryEnterMaintenance(out var notification))
        {
            using (notification)
            {
                ShowInformation(message, title);
            }
        }
        else
        {
            Log.Information("別の通知を表示中のためメンテナンスモーダルを抑止しました。永続インジケータで通知を継続します");
        }
    }

    public async Task ShowJvLinkErrorAsync(int? errorCode, string? message, string title)
    {
        if (_jvLinkErrorPrompt is null)
        {
            // The fallback goes through ShowMessage, which enters the gate itself, so the gate is
            // not entered here first.
            ShowMessage(
                JvLinkErrorPrompt.BuildMessage(errorCode, message, JvLinkErrorContext.Generic),
                title);
            return;
        }

        // Held across the await, so the gate stays entered until the prompt finishes.
        using var notification = _notificationGate.Enter();
        await _jvLinkErrorPrompt.ShowAsync(errorCode, message, title, _ownerWindowProvider(), JvLinkErrorContext.Generic);
    }

    #endregion

    #region IDialogCoordinator メソッドの実装

    public void ShowAboutDialog(string version, string comBridgeRouteDescription)
    {
        // Shown through DialogService with no owner and without entering the notification gate.
        DialogService.ShowMessage(
            $"おうち de AI競馬\n{version}\nJV-Link 接続: {comBridgeRouteDescription}\n\n" +
            "JVLinkデータを活用したAI競馬予想アプリケーション",
            "バージョン情報",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    public string? ShowFolderSelectionDialog(string currentFolder)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "データセット出力フォルダを選択",
            InitialDirectory = Directory.Exists(currentFolder)
                ? currentFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Multiselect = false
        };

        // Cancel yields null, not an empty string; the picker starts in Documents when
        // currentFolder does not exist.
        return ShowDialogWithOwner(dialog) ? dialog.FolderName : null;
    }

    public void ShowDatasetViewer(string filePath)
    {
        // Normalised so relative and absolute forms of one file share a window and a watermark
        // entry.
        var fullPath = Path.GetFullPath(filePath);
        // Example: the viewer opened at write time T1 and the file was regenerated at T2; this
        // call finds T1 != T2, closes the old window, opens a new one and records T2.
        var writtenAt = File.GetLastWriteTimeUtc(fullPath);

        // 既存の窓が同じファイルの再生成より古いか調べ、古ければ開き直す。
        // 読み取りの間に窓が閉じていれば、取得だけの判定は古い結果を返してしまう。
        DatasetViewerWindow? staleWindow = null;
        // All three checks must pass: a window exists, a watermark was recorded, and it differs
        // from the current write time.
        if (_datasetViewerWindows.TryGet(fullPath, out var existing)
            && _datasetViewerWrittenAt.TryGetValue(fullPath, out var existingWatermark)
            && existingWatermark != writtenAt)
        {
            staleWindow = existing;
            // Closes the outdated window so ShowOrActivateFor below has nothing to reuse for this
            // path.
            _datasetViewerWindows.Close(fullPath);
        }

        // 再生成された編集前ファイルを古い窓へ投影させないよう、既存窓が無い場合だけ新設する。
        if (_datasetViewerWindows.ShowOrActivateFor(
            fullPath,
            () => CreateDatasetViewerWindow(filePath),
            OwnerWindowResolver.SetShellOwner) != staleWindow)
        {
            // The watermark is updated only when the window shown is not the one judged stale; if
            // that instance came back, the old time stays and the next call treats it as stale
            // again.
            _datasetViewerWrittenAt[fullPath] = writtenAt;
        }
    }

    /// <summary>
    /// Builds the viewer from the path as the caller passed it; if creating the window throws, the
    /// view model is disposed before rethrowing.
    /// </summary>
    private DatasetViewerWindow CreateDatasetViewerWindow(string filePath)
    {
        var viewModel = _windowFactory.CreateDatasetViewerViewModel(filePath);

        try
        {
            return _windowFactory.CreateDatasetViewerWindow(viewModel);
        }
        catch
        {
            viewModel.Dispose();
            throw;
        }
    }

    public void ShowHelpWindow()
    {
        // Parented through OwnerWindowResolver.SetShellOwner rather than the owner provider used
        // by the modal dialogs.
        _helpWindow.ShowOrActivate(
            createWindow: _windowFactory.CreateHelpWindow,
            setOwner: OwnerWindowResolver.SetShellOwner);
    }

    public void ShowFeedbackWindow()
    {
        var viewModel = _windowFactory.CreateFeedbackWindowViewModel();
        var window = (Window)_windowFactory.CreateFeedbackWindow(viewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        // Modal; the dialog result is ignored.
        window.ShowDialog();
    }

    public SettingsWindowOutcome ShowSettingsWindow()
    {
        var viewModel = _windowFactory.CreateSettingsWindowViewModel(_settings);
        var window = _windowFactory.CreateSettingsWindow(viewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        var dialogResult = window.ShowDialog();

        // ダイアログ表示中にシャットダウンが始まったことを検出したら、
        // 保存処理を行わず即時に復帰する。
        if (WpfDispatcher.For(window).HasShutdownStarted)
        {
            // Returning here skips apply, save, restart and OnDialogFinished while the application
            // is closing.
            return SettingsWindowOutcome.AppShuttingDown;
        }

        // Only an explicit OK applies and saves; false or null takes the else branch.
        if (dialogResult == true)
        {
            // Applied before the save attempt; a save failure does not undo this step, apart from
            // the bitness revert below.
            viewModel.ApplyToSettings();
            // Snapshot taken before saving, so a restart request that appears only during failure
            // handling can be told apart afterwards.
            var runtimeRestartRequestedBeforeSave = viewModel.RuntimeRestartRequested;

            // The failure callback reverts the JV-Link bitness choice only when a restart is
            // required and returns true to report that it did; otherwise it returns false.
            if (TrySaveSettingsToFile(viewModel, () =>
            {
                if (!viewModel.RestartRequired)
                {
                    return false;
                }
                viewModel.RevertJvLinkBitnessAfterSaveFailure();
                return true;
            }))
            {
                // After a successful save, a restart is attempted if the view model asks for one.
                viewModel.TryRestartIfRequired();
            }
            else
            {
                var failureMessage = BuildRuntimeRestartSkippedMessage(
                    runtimeRestartRequestedBeforeSave,
                    viewModel.RuntimeRestartRequested);
                // Null means there is no new restart notice to show.
                if (failureMessage is not null)
                {
                    ShowMessage(failureMessage, "再起動が必要", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        else
        {
            // The cancel path also calls TryRestartIfRequired, without applying or saving.
            viewModel.TryRestartIfRequired();
        }

        // Reached on both OK and cancel; only the shutdown path skips it.
        viewModel.OnDialogFinished();
        return SettingsWindowOutcome.Closed;
    }

    private bool TrySaveSettingsToFile(SettingsWindowViewModel viewModel, Func<bool>? onFailure = null)
    {
        try
        {
            viewModel.SaveToFile(_appContext.UserSettingsFilePath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "設定の保存に失敗しました");
            // True only when a callback was given and returned true; a missing callback counts as
            // not reverted.
            var jvLinkBitnessReverted = onFailure?.Invoke() == true;
            // RuntimeRestartRequested is read after the callback, so any change made by the revert
            // shows in the message.
            ShowMessage(
                BuildSaveFailureMessage(jvLinkBitnessReverted, viewModel.RuntimeRestartRequested),
                "設定の保存",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    internal static string BuildSaveFailureMessage(bool jvLinkBitnessReverted, bool runtimeRestartPending = false)
    {
        // One wording says the JV-Link change was undone and the other edits last only this
        // session; the other reports a plain save failure.
        var baseMessage = jvLinkBitnessReverted
            ? "使用する JV-Link の変更は取り消されました（保存できませんでした）。" + Environment.NewLine
              + Environment.NewLine
              + "設定ファイルが他のプログラムに開かれていないか、ディスクの空き容量をご確認ください。" + Environment.NewLine
              + "その他の変更した内容はこの起動中は有効ですが、次回起動時には元に戻ります。"
            : "設定を保存できませんでした。" + Environment.NewLine
              + Environment.NewLine
              + "設定ファイルが他のプログラムに開かれていないか、ディスクの空き容量をご確認ください。" + Environment.NewLine
              + "変更した内容はこの起動中は有効ですが、次回起動時には元に戻ります。";

        // The runtime restart note is appended after a blank line only when a restart is pending.
        return runtimeRestartPending
            ? baseMessage + Environment.NewLine + Environment.NewLine
              + "学習ランタイムの変更は、アプリを再起動すると反映されます。"
            : baseMessage;
    }

    internal static string? BuildRuntimeRestartSkippedMessage(
        bool runtimeRestartPendingBeforeSave,
        bool runtimeRestartPendingAfterSave)
    {
        // Example: before=false and after=true returns the message; before=true or after=false
        // returns null.
        if (!runtimeRestartPendingAfterSave || runtimeRestartPendingBeforeSave)
        {
            return null;
        }

        return "設定を保存できなかったため、再起動しませんでした。" + Environment.NewLine
            + Environment.NewLine
            + "学習ランタイムの変更は、アプリを再起動すると反映されます。";
    }

    /// <summary>
    /// Blocks on the modal wizard; the result is the spec from the last Completed event, or null if
    /// none was raised.
    /// </summary>
    public Task<DerivedFeatureSpec?> ShowFeatureWizardDialogAsync(FeatureWizardLaunchRequest request)
    {
        var viewModel = _windowFactory.CreateFeatureWizardViewModel(request);
        DerivedFeatureSpec? completedSpec = null;

        viewModel.Completed += (_, spec) =>
        {
            completedSpec = spec;
        };

        var window = (Window)_windowFactory.CreateFeatureWizardWindow(viewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        window.ShowDialog();

        return Task.FromResult(completedSpec);
    }

    public Task<ImportedFeatureDefinition?> ShowImportedFeatureDefinitionDialogAsync(
        IReadOnlySet<string> knownIds)
    {
        // Same pattern: the definition from Completed, or null when the dialog closed without it.
        var viewModel = _windowFactory.CreateImportedFeatureDefinitionDialogViewModel(knownIds);
        ImportedFeatureDefinition? completedDefinition = null;

        viewModel.Completed += (_, definition) =>
        {
            completedDefinition = definition;
        };

        var window = (Window)_windowFactory.CreateImportedFeatureDefinitionDialog(viewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        window.ShowDialog();

        return Task.FromResult(completedDefinition);
    }

    public Task<ImportedFeatureImportResult?> ShowImportedFeatureImportDialogAsync(
        ImportedFeatureImportDialogLaunchRequest request)
    {
        // Same pattern: the import result from Completed, or null when none was raised.
        var viewModel = _windowFactory.CreateImportedFeatureImportDialogViewModel(request);
        ImportedFeatureImportResult? completedResult = null;

        viewModel.Completed += (_, result) =>
        {
            completedResult = result;
        };

        var window = (Window)_windowFactory.CreateImportedFeatureImportDialog(viewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        window.ShowDialog();

        return Task.FromResult(completedResult);
    }

    public Task ShowImportedFeatureDetailDialogAsync(ImportedFeatureDefinition definition)
    {
        var viewModel = _windowFactory.CreateImportedFeatureDetailViewModel(definition);
        var window = (Window)_windowFactory.CreateImportedFeatureDetailWindow(viewModel);
        OwnerWindowResolver.TrySetOwner(window, _ownerWindowProvider());
        window.ShowDialog();
        // Returns a completed task once the modal window closes; nothing is reported back.
        return Task.CompletedTask;
    }

    public string? ShowOpenCsvFileDialog()
    {
        var dialog = new OpenFileDialog
        {
            Title = "取込むCSVファイルを選択",
            Filter = "CSVファイル|*.csv",
            Multiselect = false
        };

        // Cancel yields null.
        return ShowDialogWithOwner(dialog) ? dialog.FileName : null;
    }

    public string? ShowSaveCsvFileDialog(string defaultFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "テンプレートCSVの保存先を選択",
            Filter = "CSVファイル|*.csv",
            FileName = defaultFileName
        };

        // The file name is prefilled with defaultFileName; cancel yields null.
        return ShowDialogWithOwner(dialog) ? dialog.FileName : null;
    }

    #endregion

    #region プライベートメソッド

    private void ShowInformation(string message, string title)
    {
        // All informational messages use an OK button with the information icon.
        ShowMessage(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private MessageBoxResult ShowMessage(
        string message,
        string title,
        MessageBoxButton button,
        MessageBoxImage image)
    {
        // Owner resolved on each call; null selects the ownerless overload.
        var owner = _ownerWindowProvider();
        return owner is null
            ? DialogService.ShowMessage(message, title, button, image)
            : DialogService.ShowMessage(owner, message, title, button, image);
    }

    private bool ShowDialogWithOwner(CommonDialog dialog)
    {
        var owner = _ownerWindowProvider();
        // Only true counts; false and null from the common dialog both map to false.
        return (owner is not null
            ? dialog.ShowDialog(owner)
            : dialog.ShowDialog()) == true;
    }

    #endregion
}
