/*
 * Keeps the dataset output folder. The constructor takes the effective folder from the settings.
 * ChangeDirectory stores a custom folder and ResetToDefault clears it. Each of the two persists
 * the settings to the user settings file and then raises DirectoryChanged with the old and new
 * paths. CurrentDirectory is an observable property for binding. HasCustomDirectory is derived
 * from whether the stored OutputDirectory is non-empty. OpenInExplorer shows the current folder,
 * creating it first. Failures are logged, and the two change methods report them as false instead
 * of throwing.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

using GalreMex.Infrastructure;
using Nordatra.Diagnostics;

using Serilog;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセットフォルダの管理を担当するクラス
/// 単一責任の原則に従い、フォルダ管理の責務のみを持つ
/// </summary>
public partial class DatasetDirectoryManager : ObservableObject, IDatasetDirectoryManager {
    private readonly IAppContext _appContext;
    private readonly AppSettings _settings;

    // フォルダ変更通知
    public event Action<string, string>? DirectoryChanged;

    public DatasetDirectoryManager(IAppContext appContext, AppSettings settings) {
        _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        _settings = settings;
        CurrentDirectory = _settings.Dataset.GetEffectiveDirectory();
    }

    [ObservableProperty]
    private string _currentDirectory = string.Empty;

    /// <summary>カスタムフォルダが設定されているか</summary>
    public bool HasCustomDirectory => !string.IsNullOrEmpty(_settings.Dataset.OutputDirectory);

    /// <summary>
    /// フォルダを変更
    /// </summary>
    public bool ChangeDirectory(string newDirectory) {
        // A null or empty path is refused with no state change; an empty OutputDirectory is what
        // HasCustomDirectory reads as no custom folder.
        if (string.IsNullOrEmpty(newDirectory)) return false;

        try {
            // Captured before the setter runs so DirectoryChanged subscribers receive both the old
            // and the new path.
            var oldDirectory = CurrentDirectory;
            CurrentDirectory = newDirectory;
            _settings.Dataset.OutputDirectory = newDirectory;
            // SaveSettings logs and swallows its own failures, so a failed save still leaves the
            // new folder in effect and this method returns true.
            SaveSettings();

            Log.Information("データセットフォルダを変更: {OldDir} -> {NewDir}", oldDirectory, newDirectory);
            DirectoryChanged?.Invoke(oldDirectory, newDirectory);
            return true;
        } catch (Exception ex) {
            Log.Error(ex, "データセットフォルダの変更に失敗しました: {Directory}", SentryPiiMasker.MaskFilePath( newDirectory));
            return false;
        }
    }

    /// <summary>
    /// デフォルトフォルダに戻す
    /// </summary>
    public bool ResetToDefault() {
        // Declared outside the try so the catch can log the resolved folder; it stays null when
        // GetDefaultDirectory itself throws.
        string? defaultDir = null;
        try {
            defaultDir = DatasetSettings.GetDefaultDirectory();
            var oldDirectory = CurrentDirectory;

            CurrentDirectory = defaultDir;
            // The custom setting is emptied rather than set to the default path, so
            // HasCustomDirectory becomes false.
            _settings.Dataset.OutputDirectory = string.Empty;
            SaveSettings();

            Log.Information("データセットフォルダをデフォルトに戻しました: {Dir}", defaultDir);
            DirectoryChanged?.Invoke(oldDirectory, defaultDir);
            return true;
        } catch (Exception ex) {
            Log.Error(ex, "データセットフォルダのリセットに失敗しました: {Directory}", SentryPiiMasker.MaskFilePath( defaultDir ?? "(not resolved)"));
            return false;
        }
    }

    /// <summary>
    /// エクスプローラーでフォルダを開く
    /// </summary>
    public void OpenInExplorer() {
        try {
            // Created first so Explorer has a folder to open even before any dataset has been
            // written.
            if (!System.IO.Directory.Exists(CurrentDirectory)) {
                System.IO.Directory.CreateDirectory(CurrentDirectory);
            }
            System.Diagnostics.Process.Start("explorer.exe", CurrentDirectory);
        } catch (Exception ex) {
            Log.Error(ex, "データセットフォルダを開けませんでした: {Directory}", SentryPiiMasker.MaskFilePath( CurrentDirectory));
        }
    }

    private void SaveSettings() {
        try {
            // Runs after the in-memory settings were updated, so the file receives the new value.
            _settings.SaveUserSettingsToFile(_appContext.UserSettingsFilePath);
            Log.Information("設定を保存しました: {Path}", _appContext.UserSettingsFilePath);
        } catch (Exception ex) {
            Log.Error(ex, "設定の保存に失敗しました: {UserSettingsPath}", SentryPiiMasker.MaskFilePath( _appContext.UserSettingsFilePath));
        }
    }
}
