namespace GalreMex.Services.Settings;

/// <summary>
/// スロットごとに選択したモデル名を記憶・復元するストア。
/// </summary>
public interface IModelSelectionStore
{
    /// <summary>記憶しているモデル名（無ければ null）。</summary>
    string? GetRememberedModelName(ModelSelectionSlot slot);

    /// <summary>モデル名を記憶する（空白は無視）。</summary>
    void Remember(ModelSelectionSlot slot, string modelName);

    /// <summary>記憶を消す。</summary>
    void Forget(ModelSelectionSlot slot);
}
