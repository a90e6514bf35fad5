/*
 * Keeps an in-memory list of saved models read from IModelStorageService. The list loads lazily on
 * first property access and reloads under _loadLock when Refresh, the store's ModelsChanged event
 * or ExecuteWithStableSnapshotAsync asks for it. Each load swaps in one new snapshot object, so a
 * reader gets the list and the failure flag from the same load. When the store names models it
 * could not read, entries from the previous snapshot are carried over so that a passing read
 * failure does not make them vanish. After each reload, Changed subscribers are notified through
 * the dispatcher.
 */
using System.Runtime;
using GalreMex.Services.Training.Models;
using Nordatra.WpfFoundation.Threading;
using Serilog;

namespace GalreMex.Services.Training;

/// <summary>
/// 保存済みモデル一覧のアプリロジック。
/// サービス (IModelStorageService) は「取れてくるデータ」の核、これは「一覧の
/// 中身・切り替えロジック」の核になっている。
///
/// 最初の利用時に一度ストアから読み込み、以降はメモリ上のスナップショットを返す。
/// ディスクを見に行き直すのは Refresh() が明示的に呼ばれたとき、またはストアが
/// ModelsChanged を打ち上げたとき。どちらの場合も Changed を UI スレッドで通知する。
/// </summary>
public sealed class ModelCatalog : IModelCatalog, IDisposable
{
    private readonly IModelStorageService _modelStorageService;
    private readonly IDispatcher _dispatcher;
    private readonly object _loadLock = new();
    // _loaded は他スレッドから読まれるため volatile。書き込みは _loadLock 配下で行う。
    private volatile bool _loaded;
    /// <summary>
    /// Starts empty, so the catch path of a failed load can always read a non-null previous list.
    /// </summary>
    private volatile ModelCatalogSnapshot _snapshot = new([], HasLoadFailures: false);
    private bool _disposed;

    public ModelCatalog(IModelStorageService modelStorageService, IDispatcher dispatcher)
    {
        _modelStorageService = modelStorageService ?? throw new ArgumentNullException(nameof(modelStorageService));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _modelStorageService.ModelsChanged += OnModelStoreChanged;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// 保存済みモデル一覧 (直近の読込失敗で一時的に欠けたモデルの引き継ぎを
    /// 反映済み)。
    /// </summary>
    public IReadOnlyList<SavedModelInfo> Models
    {
        get
        {
            EnsureLoaded();
            return _snapshot.Models;
        }
    }

    /// <summary>
    /// Goes through Snapshot, so checking this also triggers the first load.
    /// </summary>
    public bool HasAnyModel => Snapshot.Models.Count > 0;

    /// <summary>
    /// 直近の読込で読めなかったモデルが一件でもあったか (読込自体の失敗を含む)。
    /// <see cref="Models"/> が空のとき、表示上「モデルがない」のか「モデルは
    /// あるのに読めなかった」のかを区別する判定に使う。
    /// </summary>
    public bool HasLoadFailures
    {
        get
        {
            EnsureLoaded();
            return _snapshot.HasLoadFailures;
        }
    }

    public ModelCatalogSnapshot Snapshot
    {
        get
        {
            EnsureLoaded();
            return _snapshot;
        }
    }

    public void EnsureLoaded()
    {
        // This check skips the lock once loading is done; the second check under the lock stops
        // two threads that both saw false from loading twice.
        if (_loaded) return;
        lock (_loadLock)
        {
            if (_loaded) return;
            LoadFromStore();
        }
    }

    public void Refresh()
    {
        // Reloads even when already loaded; the lock keeps this from overlapping a lazy load or an
        // event-driven reload.
        lock (_loadLock) LoadFromStore();
        RaiseChangedOnUiThread();
    }

    public async Task<bool> ExecuteWithStableSnapshotAsync(
        Func<ModelCatalogSnapshot, Task<bool>> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Holds the shared gate across both the reload and the action, so other code waiting on
        // the same gate cannot change model references between this reload and the action's use of
        // the snapshot.
        await ModelReferenceMutationGate.Instance.WaitAsync();
        try
        {
            lock (_loadLock) LoadFromStore();
            return await action(_snapshot);
        }
        finally
        {
            // The gate is released and Changed is raised even when action throws; the exception
            // still reaches the caller.
            ModelReferenceMutationGate.Instance.Release();
            RaiseChangedOnUiThread();
        }
    }

    private void LoadFromStore()
    {
        try
        {
            // A null result from the store is treated as an empty list.
            var freshModels = _modelStorageService.GetAllSavedModels() ?? [];
            var failedModelNames = _modelStorageService.LastFailedModelNames ?? [];

            var models = MergeWithCarryOver(freshModels, failedModelNames);
            _snapshot = new ModelCatalogSnapshot(models, HasLoadFailures: failedModelNames.Count > 0);
        }
        catch (Exception ex)
        {
            // On a failed reload the previous models stay and only the flag changes; on a failed
            // first load the else branch replaces this with an empty list.
            _snapshot = new ModelCatalogSnapshot(_snapshot.Models, HasLoadFailures: true);
            if (_loaded)
            {
                Log.Warning(ex, "[ModelCatalog] 保存済みモデル一覧の再読み込みに失敗しました。直前の一覧を維持します");
            }
            else
            {
                Log.Warning(ex, "[ModelCatalog] 保存済みモデル一覧の初回読み込みに失敗しました");
                _snapshot = new ModelCatalogSnapshot([], HasLoadFailures: true);
            }
        }
        finally
        {
            // Set even after a failure, so EnsureLoaded does not retry; only Refresh,
            // ModelsChanged or a stable-snapshot call loads again.
            _loaded = true;
        }
    }

    /// <summary>
    /// 直近の読込で読めなかった既存モデルを直前の <see cref="_snapshot"/> から
    /// 引き継ぎ、作成日時の新しい順に並べ直す。初回読込では引き継ぎ元が無いため
    /// 読めた分だけを返す。
    /// </summary>
    private IReadOnlyList<SavedModelInfo> MergeWithCarryOver(
        IReadOnlyList<SavedModelInfo> freshModels, IReadOnlyList<string> failedModelNames)
    {
        // With no failures the store's list is returned in the store's own order; only the merge
        // path below re-sorts.
        if (failedModelNames.Count == 0) return freshModels;

        if (!_loaded)
        {
            Log.Warning(
                "[ModelCatalog] 初回読込で {FailedCount} 件のモデル読込に失敗しました " +
                "(引き継ぎ元の直前スナップショットが無いため部分一覧のままにします): {Names}",
                failedModelNames.Count, string.Join(", ", failedModelNames));
            return freshModels;
        }

        // Example: the previous snapshot holds A, B, C, the fresh list holds A, C, and the failed
        // names are B, D. B is absent from fresh but found in previous, so it is added. D is in
        // neither and is only logged. A, C, B are then sorted newest first by CreatedAt.
        var merged = new List<SavedModelInfo>(freshModels);
        var carriedOver = new List<string>();
        foreach (var name in failedModelNames)
        {
            // A failed name that the fresh list still contains needs no carry-over.
            if (FindByName(freshModels, name) != null) continue;
            var previous = FindByName(_snapshot.Models, name);
            if (previous == null) continue;
            merged.Add(previous);
            carriedOver.Add(name);
        }

        if (carriedOver.Count > 0)
        {
            Log.Warning(
                "[ModelCatalog] {FailedCount} 件のモデル読込に失敗しましたが、直前スナップショットから {CarriedOverCount} 件を引き継ぎました " +
                "(一時的な読込競合の可能性、ストア側ログ参照): {Names}",
                failedModelNames.Count, carriedOver.Count, string.Join(", ", carriedOver));
        }
        var notCarriedOver = failedModelNames.Except(carriedOver, StringComparer.Ordinal).ToArray();
        if (notCarriedOver.Length > 0)
        {
            Log.Warning(
                "[ModelCatalog] {Count} 件のモデルは直前スナップショットにも見つからず引き継げませんでした: {Names}",
                notCarriedOver.Length, string.Join(", ", notCarriedOver));
        }
        return merged.OrderByDescending(m => m.CreatedAt).ToList();
    }

    private static SavedModelInfo? FindByName(IReadOnlyList<SavedModelInfo> models, string name)
    {
        foreach (var model in models)
        {
            if (string.Equals(model.Name, name, StringComparison.Ordinal)) return model;
        }
        return null;
    }

    private void OnModelStoreChanged(object? sender, EventArgs e)
    {
        lock (_loadLock) LoadFromStore();
        RaiseChangedOnUiThread();
    }

    private void RaiseChangedOnUiThread()
    {
        _dispatcher.BeginInvoke(() =>
        {
            var handler = Changed;
            if (handler == null) return;

            // Each subscriber runs in its own try, so one handler that throws is logged and the
            // remaining handlers still run.
            foreach (EventHandler subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[ModelCatalog] Changed 購読者で例外が発生しました");
                }
            }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Unsubscribing stops store events from triggering reloads; the flag makes repeated
        // Dispose calls do nothing.
        _modelStorageService.ModelsChanged -= OnModelStoreChanged;
        _disposed = true;
    }
}
