/*
 * Keeps an observable list of .oaidata files from one dataset directory in step with the disk.
 * Each file's metadata is read off the caller's thread, and results are applied through the
 * dispatcher when one is present. Manual loads, FileSystemWatcher events, directory-manager
 * changes and watcher errors each take a new value of a shared version counter. Loads run one at a
 * time behind a semaphore and drop their results once the counter has moved on or the object is
 * disposed. Per-file stamps from the last consistent read decide whether a listed item survives a
 * failed read, and SetFiles merges each result while keeping the selected instance.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.ViewModels.Dataset;
using GalreMex.ViewModels.Training.Components.Interfaces;
using Nordatra.WpfFoundation.Threading;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// .oaidataファイル管理コンポーネント
/// OaiDataReaderを使用して高速化されたファイル管理
/// フォルダはIDatasetDirectoryManager経由で設定可能
/// </summary>
public partial class OaiDataFileManager : ObservableObject, IOaiDataFileManager, IDisposable
{
    /// <summary>
    /// Null only through the CLI constructor, in which case ApplyOnUiThread runs actions inline on
    /// the current thread.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    private readonly string? _datasetDirectoryOverride;
    private readonly IDatasetDirectoryManager? _directoryManager;
    /// <summary>
    /// Lets only one ReloadAsync body run at a time; a call that waited rechecks its version after
    /// entering.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Guards the watcher swap, the disposed check and the version increments made by event
    /// handlers.
    /// </summary>
    private readonly object _watcherLock = new();
    /// <summary>
    /// Length, last-write and creation time of each listed file as of the read that produced its
    /// item; changed only inside UI-thread callbacks and Clear.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime WriteUtc, DateTime CreationUtc)> _fileStamps = new(StringComparer.OrdinalIgnoreCase);

    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Generation counter; every refresh request and Dispose increments it, and work carrying an
    /// older value is discarded.
    /// </summary>
    private long _refreshVersion;
    private bool _disposed;

    public ObservableCollection<DatasetItem> AvailableFiles { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedFile))]
    private DatasetItem? _selectedFile;

    /// <summary>
    /// WPF ViewModel 用コンストラクタ。ディスパッチャとディレクトリ管理から監視対象を解決する。
    /// </summary>
    public OaiDataFileManager(
        IDispatcher? dispatcher,
        IDatasetDirectoryManager? directoryManager = null)
    {
        // The WPF path therefore always has a dispatcher, so list changes are always marshalled.
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _directoryManager = directoryManager;

        if (_directoryManager is not null)
        {
            // Unsubscribed again in Dispose.
            _directoryManager.DirectoryChanged += OnDirectoryChanged;
        }
    }

    /// <summary>
    /// CLI 等の非 UI コンテキスト用。WPF を要求せず指定ディレクトリから読み込む。
    /// </summary>
    public OaiDataFileManager(string? datasetDirectoryOverride = null)
    {
        // With no dispatcher and no directory manager, list updates run on the loading thread and
        // GetDatasetDirectory returns the override if it is set.
        _datasetDirectoryOverride = datasetDirectoryOverride;
    }

    /// <summary>
    /// ファイル選択時のイベント
    /// </summary>
    public event EventHandler<DatasetItem?>? FileSelected;

    /// <summary>
    /// ファイルが選択されているか
    /// </summary>
    public bool HasSelectedFile => SelectedFile is not null;

    /// <summary>
    /// Called by the generated SelectedFile setter when the value changes, so listeners see each
    /// new selection, including null.
    /// </summary>
    partial void OnSelectedFileChanged(DatasetItem? value)
    {
        FileSelected?.Invoke(this, value);
    }

    /// <summary>
    /// ファイル一覧を設定
    /// </summary>
    public void SetFiles(IEnumerable<DatasetItem> files)
    {
        // Materialised once because the sequence is walked twice.
        var sourceFiles = files.ToList();
        var sourcePaths = sourceFiles
            .Select(f => f.FilePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The selection is cleared before its item is removed, so the selection never points at an
        // item missing from the list.
        if (SelectedFile is not null && !sourcePaths.Contains(SelectedFile.FilePath))
        {
            SelectedFile = null;
        }

        // Walks backwards so RemoveAt does not shift indices not yet visited.
        for (var i = AvailableFiles.Count - 1; i >= 0; i--)
        {
            if (!sourcePaths.Contains(AvailableFiles[i].FilePath))
            {
                AvailableFiles.RemoveAt(i);
            }
        }

        // Only paths not already listed are appended, so existing instances and their order stay
        // put. For example, [a, b] merged with [b, c] becomes [b, c] with the old b instance, and
        // a duplicate path in the input is added once.
        foreach (var file in sourceFiles)
        {
            if (!AvailableFiles.Any(existing =>
                string.Equals(existing.FilePath, file.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                // If the selected item is not in the list but its path is, the selected instance
                // is added rather than the new one, so the selection still matches a list entry.
                AvailableFiles.Add(SelectedFile is not null &&
                    string.Equals(SelectedFile.FilePath, file.FilePath, StringComparison.OrdinalIgnoreCase)
                        ? SelectedFile
                        : file);
            }
        }
    }

    /// <summary>
    /// ファイル一覧をクリア
    /// </summary>
    public void Clear()
    {
        SelectedFile = null;
        AvailableFiles.Clear();
        // With the stamps gone, the next reload treats every listed file as unverified.
        _fileStamps.Clear();
    }

    /// <summary>
    /// 現在のデータセットディレクトリを取得
    /// </summary>
    public string GetDatasetDirectory()
    {
        // Precedence: the override, then the directory manager, then Documents/GalreMex/datasets.
        if (_datasetDirectoryOverride is not null)
        {
            return _datasetDirectoryOverride;
        }

        if (_directoryManager is not null)
        {
            return _directoryManager.CurrentDirectory;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GalreMex",
            "datasets");
    }

    /// <summary>
    /// ディレクトリから.oaidataファイル一覧を読み込む（OaiDataReaderで高速化）
    /// </summary>
    public async Task<int> LoadFilesAsync()
    {
        // 手動更新は事前に無効化したバージョンより必ず新しくする。
        Interlocked.Increment(ref _refreshVersion);
        
        int latestCount;
        long requestedVersion;
        
        // Repeats until no newer request arrived during a pass. For example, if a watcher event
        // moves the version from 5 to 6 mid-read, pass 5 drops its results and a pass at 6
        // follows. The returned count is from the last pass, or 0 if the object was disposed.
        do
        {
            requestedVersion = Interlocked.Read(ref _refreshVersion);
            latestCount = await ReloadAsync(requestedVersion, debounce: false).ConfigureAwait(false);
        }
        while (!Volatile.Read(ref _disposed) && requestedVersion != Interlocked.Read(ref _refreshVersion));
        
        return latestCount;
    }

    private async Task<int> ReloadAsync(long version, bool debounce)
    {
        string? directory = null;

        // Only automatic refreshes pass debounce; the delay comes before the gate, so every queued
        // request waits it out first.
        if (debounce)
        {
            // イベントストームを合体し、書き込み中の一時的な破損ファイルを拾いにくくする。
            await Task.Delay(250).ConfigureAwait(false);
        }

        await _loadGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A newer request supersedes this one, so it ends without touching the disk.
            if (!IsCurrent(version))
            {
                return 0;
            }

            directory = GetDatasetDirectory();
            // Only the CLI path checks for a missing directory; the WPF path leaves EnsureWatcher
            // to create it.
            if (_datasetDirectoryOverride is not null && !Directory.Exists(directory))
            {
                if (_watcher is not null)
                {
                    // CLI はプロセス寿命中の監視を残さない。WPF の削除イベントだけ UI スレッドへ戻す。
                    ApplyOnUiThread(() =>
                    {
                        if (IsCurrent(version))
                        {
                            Clear();
                        }
                    });
                }
                return 0;
            }

            var stamps = new Dictionary<string, (long Length, DateTime WriteUtc, DateTime CreationUtc)>(StringComparer.OrdinalIgnoreCase);
            // Paths whose metadata read threw in this pass; these take part in the removal rule
            // applied on the UI thread.
            var failedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var retry = false;

            // Watcher setup, enumeration and metadata reads all run on the thread pool.
            var fileInfos = await Task.Run(async () =>
            {
                try
                {
                    // A watcher failure is only logged; the listing still proceeds.
                    EnsureWatcher(directory);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "[OaiDataFileManager] 自動監視を開始できません。手動更新で一覧を再取得できます");
                }
                
                var result = new List<DatasetItem>();
                await using var reader = new OaiDataReader();

                foreach (var filePath in Directory.GetFiles(directory, "*.oaidata"))
                {
                    try
                    {
                        // Stamps taken before and after the read. If they differ, the file was
                        // written during the read, so its item and stamp are skipped and a retry
                        // is flagged. Any existing entry for that path is carried over later.
                        var before = ReadFileStamp(filePath);
                        var metadata = await reader.ReadMetadataAsync(filePath).ConfigureAwait(false);
                        var item = DatasetItem.FromFileAndMetadata(filePath, metadata);
                        var after = ReadFileStamp(filePath);
                        
                        if (before != after)
                        {
                            retry = true;
                            continue;
                        }
                        
                        stamps.Add(filePath, after);
                        result.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // A stamp is still recorded when the file can be read, so the UI step can
                        // tell an unchanged file that failed to parse from one that was rewritten.
                        failedFiles.Add(filePath);
                        try
                        {
                            stamps[filePath] = ReadFileStamp(filePath);
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }

                        // Files that vanished between listing and reading are dropped silently.
                        if (ex is not FileNotFoundException and not DirectoryNotFoundException)
                        {
                            Serilog.Log.Warning(ex, "[OaiDataFileManager] メタデータ読み込み失敗、スキップ: {FilePath}",
                                Nordatra.Diagnostics.SentryPiiMasker.MaskFilePath(filePath));
                        }
                    }
                }
                return result;
            }).ConfigureAwait(false);

            if (retry && IsCurrent(version))
            {
                // Incrementing here makes this pass stale, so the UI update below is skipped and
                // the delayed reload supplies the list instead.
                _ = ReloadAsync(Interlocked.Increment(ref _refreshVersion), debounce: true);
            }

            // 現在の選択を保ったまま、共有状態をUIスレッドで同期する。
            ApplyOnUiThread(() =>
            {
                // Checked again on the UI thread because the version may have moved after the
                // reads finished.
                if (!IsCurrent(version))
                {
                    return;
                }

                // A listed item is removed when its verified stamp differs from this pass's stamp,
                // or when it has no verified stamp and its read failed. For example, if file a was
                // stored as (100, t1) and fails to read now as (120, t2), it is removed; if it
                // fails as (100, t1), it stays with its old metadata.
                foreach (var removed in AvailableFiles.ToArray())
                {
                    var hasVerifiedStamp = _fileStamps.TryGetValue(removed.FilePath, out var oldStamp);
                    var stampChanged = hasVerifiedStamp
                        && stamps.TryGetValue(removed.FilePath, out var newStamp)
                        && (oldStamp.Length != newStamp.Length || oldStamp.WriteUtc != newStamp.WriteUtc || oldStamp.CreationUtc != newStamp.CreationUtc);

                    // 署名を検証できないファイルは、一時読み込み失敗と欠落を区別せず現在の一覧から取り除く。
                    if (!stampChanged && (hasVerifiedStamp || !failedFiles.Contains(removed.FilePath)))
                    {
                        continue;
                    }

                    if (SelectedFile == removed)
                    {
                        SelectedFile = null;
                    }
                    AvailableFiles.Remove(removed);
                }

                var paths = fileInfos.Select(f => f.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Carries over listed items not read cleanly this pass, such as mid-read changes
                // or failures with an unchanged stamp, as long as the file still exists.
                fileInfos.AddRange(AvailableFiles.Where(f => !paths.Contains(f.FilePath) && File.Exists(f.FilePath)));

                // Stamps are stored only for items read consistently in this pass; carried-over
                // items keep their previous stamp or remain without one.
                foreach (var item in fileInfos)
                {
                    if (stamps.TryGetValue(item.FilePath, out var stamp))
                    {
                        _fileStamps[item.FilePath] = stamp;
                    }
                }
                
                // The existence check repeats because files may be deleted after the carry-over
                // step.
                SetFiles(fileInfos.Where(f => File.Exists(f.FilePath)));
                // Prunes stamps for paths that SetFiles left out of the list.
                foreach (var removedPath in _fileStamps.Keys
                    .Where(path => !AvailableFiles.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                    .ToArray())
                {
                    _fileStamps.Remove(removedPath);
                }
            });

            // The count can include carried-over items and is returned even when the stale check
            // skipped the UI update.
            return fileInfos.Count;
        }
        catch (Exception ex)
        {
            // Failures such as enumeration errors leave the list unchanged and report zero.
            Serilog.Log.Error(ex, "[OaiDataFileManager] .oaidataファイルの読み込みに失敗しました: {Directory}",
                Nordatra.Diagnostics.SentryPiiMasker.MaskFilePath(directory ?? "(not resolved)"));
            return 0;
        }
        finally
        {
            // Released in finally so a failing pass does not block later reloads.
            _loadGate.Release();
        }
    }

    private bool IsCurrent(long version)
    {
        return !Volatile.Read(ref _disposed) && version == Interlocked.Read(ref _refreshVersion);
    }

    private static (long Length, DateTime WriteUtc, DateTime CreationUtc) ReadFileStamp(string path)
    {
        var info = new FileInfo(path);
        return (info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
    }

    private void ApplyOnUiThread(Action action)
    {
        if (_dispatcher is not null)
        {
            _dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// Reuses the watcher when the directory is the same, compared case-insensitively; otherwise it
    /// replaces it. The directory is created first so the watcher has an existing path to observe.
    /// </summary>
    private void EnsureWatcher(string directory)
    {
        lock (_watcherLock)
        {
            if (_disposed)
            {
                return;
            }

            if (_watcher is not null && string.Equals(_watcher.Path, directory, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _watcher?.Dispose();
            _watcher = null;
            Directory.CreateDirectory(directory);

            // Size and LastWrite catch in-place rewrites; FileName covers create, delete and
            // rename.
            var watcher = new FileSystemWatcher(directory, "*.oaidata")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            try
            {
                watcher.Created += OnFileChanged;
                watcher.Deleted += OnFileChanged;
                watcher.Renamed += OnFileChanged;
                watcher.Changed += OnFileChanged;
                watcher.Error += OnWatcherError;
                // Assigned before enabling events so the handlers' ReferenceEquals check already
                // matches the first event; on failure the field is cleared and the exception goes
                // to the caller's log.
                _watcher = watcher;
                watcher.EnableRaisingEvents = true;
            }
            catch
            {
                _watcher = null;
                watcher.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// All four event kinds share the same debounced refresh.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        RequestAutomaticRefresh(sender);
    }

    /// <summary>
    /// Disposes the old watcher and bumps the version under the lock so in-flight loads for the old
    /// directory drop their results. The delayed reload then reads the manager's new directory and
    /// creates a watcher for it.
    /// </summary>
    private void OnDirectoryChanged(string oldDirectory, string newDirectory)
    {
        long version;
        lock (_watcherLock)
        {
            if (_disposed)
            {
                return;
            }

            _watcher?.Dispose();
            _watcher = null;
            version = Interlocked.Increment(ref _refreshVersion);
        }

        // 旧ディレクトリの署名は新ディレクトリの再読込前に消し、旧パスが残るのを防ぐ。
        ApplyOnUiThread(() =>
        {
            if (IsCurrent(version))
            {
                Clear();
            }
        });
        _ = ReloadAsync(version, debounce: true);
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // Changedを取りこぼした場合は、手動更新を待たずディレクトリを再列挙する。
        Serilog.Log.Warning(e.GetException(), "[OaiDataFileManager] データセット監視の通知を失ったため一覧を再取得します");
        lock (_watcherLock)
        {
            // Errors from a watcher that was replaced or disposed are ignored.
            if (_disposed || !ReferenceEquals(sender, _watcher))
            {
                return;
            }

            _watcher.Dispose();
            _watcher = null;
            _ = ReloadAsync(Interlocked.Increment(ref _refreshVersion), debounce: true);
        }
    }

    /// <summary>
    /// Each event takes a new version, so a burst within the 250 ms delay collapses to one read.
    /// For example, events giving versions 7, 8 and 9 leave 7 and 8 stale at the gate, and only 9
    /// reads.
    /// </summary>
    private void RequestAutomaticRefresh(object sender)
    {
        lock (_watcherLock)
        {
            if (_disposed || !ReferenceEquals(sender, _watcher))
            {
                return;
            }

            _ = ReloadAsync(Interlocked.Increment(ref _refreshVersion), debounce: true);
        }
    }

    /// <summary>
    /// リソースを解放
    /// </summary>
    public void Dispose()
    {
        // Taken under the same lock as the event handlers, so no handler can schedule a reload
        // after this point. The version bump makes every pending pass fail IsCurrent.
        lock (_watcherLock)
        {
            if (_disposed)
            {
                return;
            }

            Volatile.Write(ref _disposed, true);
            if (_directoryManager is not null)
            {
                _directoryManager.DirectoryChanged -= OnDirectoryChanged;
            }
            
            // 飛行中の後続も同じ解放済み世代として扱い、完了後の書き込みを防ぐ。
            Interlocked.Increment(ref _refreshVersion);

            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
