/*
 * Keeps the last-used model name for one slot in a store attached by Attach, and chooses a
 * starting model from a list. PickInitial prefers an ordinal match on the remembered name;
 * otherwise, if allowed, it falls back to the first catalog-compatible model and then to the first
 * model. Until Attach is called, memory is skipped, and Remember and Forget do nothing.
 * BeginRestore returns a scope that suppresses Remember while any such scope is open.
 */
using GalreMex.Services.Settings;
using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Shared;

// モデル選択スロットごとの「使用モデル記憶」。
// PickInitial で初期選択を決め、Remember でスロット記憶を更新する。記憶されたモデルがモデル一覧に無くなっていたらフォールバックする。
public sealed class ModelSelectionMemory
{
    private IModelSelectionStore? _store;
    /// <summary>
    /// Holds the enum's default value until Attach sets it.
    /// </summary>
    private ModelSelectionSlot _slot;

    // BeginRestore のスコープが開いている間は Remember を記録しない。
    private int _restoreDepth;

    public void Attach(IModelSelectionStore store, ModelSelectionSlot slot)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _slot = slot;
    }

    // 直近の PickInitial で記憶モデルを復元できたか。
    public bool LastPickRestoredFromMemory { get; private set; }

    public SavedModelInfo? PickInitial(IReadOnlyList<SavedModelInfo> models, bool autoSelectDefault = true)
    {
        // Reset first, so the early return for an empty list also reports false.
        LastPickRestoredFromMemory = false;
        if (models.Count == 0)
        {
            return null;
        }

        var rememberedName = _store?.GetRememberedModelName(_slot);
        if (!string.IsNullOrEmpty(rememberedName))
        {
            var remembered = models.FirstOrDefault(m => string.Equals(m.Name, rememberedName, StringComparison.Ordinal));
            if (remembered is not null)
            {
                LastPickRestoredFromMemory = true;
                return remembered;
            }
        }

        // 自動選択が抑止された場合、記憶したモデルが一覧に無くてもフォールバックしない。選択は「無し」から始める。
        if (!autoSelectDefault)
        {
            return null;
        }

        // 記憶モデルが無ければカタログ互換の先頭モデル、それも無ければ一覧の先頭へフォールバックする。
        return models.FirstOrDefault(m => m.IsCatalogCompatible) ?? models[0];
    }

    public void Forget()
    {
        _store?.Forget(_slot);
    }

    public void Remember(SavedModelInfo? model)
    {
        // Calls made during a restore scope, or without a store, are dropped silently.
        if (_restoreDepth > 0 || _store is null)
        {
            return;
        }

        // A null model or a blank name is not stored, so clearing the selection keeps the old
        // memory; only Forget erases it.
        if (model is null || string.IsNullOrWhiteSpace(model.Name))
        {
            return;
        }

        _store.Remember(_slot, model.Name);
    }

    // 返したスコープが破棄されるまで、Remember を記録しない。
    public IDisposable BeginRestore()
    {
        // A counter rather than a flag, so nested scopes keep suppression on until the last one is
        // disposed.
        _restoreDepth++;
        return new RestoreScope(this);
    }

    private sealed class RestoreScope(ModelSelectionMemory owner) : IDisposable
    {
        /// <summary>
        /// Set to null on the first Dispose, so disposing twice does not decrement the depth twice.
        /// </summary>
        private ModelSelectionMemory? _owner = owner;

        public void Dispose()
        {
            if (_owner is null)
            {
                return;
            }
            _owner._restoreDepth--;
            _owner = null;
        }
    }
}
