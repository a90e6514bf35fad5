/*
 * Watches one folder for .oaidata files being created, deleted or renamed, and raises FilesChanged
 * on the dispatcher thread. Start replaces any existing watcher, so at most one FileSystemWatcher
 * is live at a time. ChangeDirectory restarts only when the path differs, and Stop or Dispose
 * tears the watcher down. Watcher callbacks arrive on worker threads and are queued through
 * IDispatcher.BeginInvoke, which is why each handler re-checks that its sender is still the
 * current watcher.
 */
using System;
using System.IO;

using GalreMex.Infrastructure;
using Nordatra.Diagnostics;
using Nordatra.WpfFoundation.Threading;

using Serilog;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセットフォルダの変更を監視するクラス
/// 単一責任の原則に従い、ファイル監視の責務のみを持つ
/// </summary>
public class DatasetFileWatcher : IDatasetFileWatcher, IDisposable {
    private readonly IDispatcher _dispatcher;
    private FileSystemWatcher? _watcher;
    private string _watchDirectory = string.Empty;

    public DatasetFileWatcher(IDispatcher dispatcher) {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc/>
    public event Action? FilesChanged;

    /// <summary>
    /// 監視を開始
    /// </summary>
    public void Start(string directory) {
        Stop();
        // Recorded before the try, so ChangeDirectory treats this path as current even when
        // creating the watcher failed.
        _watchDirectory = directory;

        try {
            if (!Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }

            // Only Created, Deleted and Renamed are subscribed below, so writes to an existing
            // file raise nothing here.
            _watcher = new FileSystemWatcher(directory) {
                Filter = "*.oaidata",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };

            _watcher.Created += OnFileChanged;
            _watcher.Deleted += OnFileChanged;
            _watcher.Renamed += OnFileRenamed;

            Log.Information("データセットフォルダ監視を開始: {Directory}", directory);
        } catch (Exception ex) {
            Log.Error(ex, "データセットフォルダ監視の初期化に失敗しました: {Directory}", SentryPiiMasker.MaskFilePath( directory));
        }
    }

    /// <summary>
    /// 監視を停止
    /// </summary>
    public void Stop() {
        if (_watcher != null) {
            // Events are switched off before unsubscribing and disposing so no new callbacks start
            // during teardown.
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnFileChanged;
            _watcher.Deleted -= OnFileChanged;
            _watcher.Renamed -= OnFileRenamed;
            _watcher.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// 監視フォルダを変更
    /// </summary>
    public void ChangeDirectory(string newDirectory) {
        if (_watchDirectory != newDirectory) {
            Start(newDirectory);
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e) {
        Log.Debug("データセットファイル変更検出: {ChangeType} - {Name}", e.ChangeType, e.Name);
        // A callback queued by a watcher that has since been stopped or replaced sees sender !=
        // _watcher and is dropped, so an old folder cannot trigger a reload.
        _dispatcher.BeginInvoke(() => {
            if (sender == _watcher) FilesChanged?.Invoke();
        });
    }

    private void OnFileRenamed(object sender, RenamedEventArgs e) {
        Log.Debug("データセットファイル名変更検出: {OldName} -> {Name}", e.OldName, e.Name);
        _dispatcher.BeginInvoke(() => {
            if (sender == _watcher) FilesChanged?.Invoke();
        });
    }

    public void Dispose() {
        Stop();
        Log.Information("データセットフォルダ監視を停止しました");
    }
}
