/*
 * Keeps one model name per selection slot in the shared settings object and writes the user
 * settings file only when a remembered value actually changes. Remember stores a non-blank name
 * and Forget removes one, and both save only after a real change. Save is skipped when settings or
 * the app context is missing, so the store then works in memory only. A null settings object makes
 * every call a no-op.
 */
using System;

namespace GalreMex.Services.Settings
{
    /// <summary>
    /// AI モデル選択 (スロットごとのモデル名) を <see cref="AppSettings.ModelSelection"/> に記憶・復元する永続化ストア。
    /// ユーザー設定ファイルへ保存することで、アプリを閉じて開き直してもモデル名を維持する。
    /// </summary>
    public sealed class UserSettingsModelSelectionStore : IModelSelectionStore
    {
        private readonly AppSettings _settings;
        private readonly IAppContext _appContext;

        /// <param name="settings">AppSettings シングルトン (null の場合は記憶・復元を行わない no-op)。</param>
        /// <param name="appContext">ユーザー設定ファイルパスの提供元 (null の場合もメモリ上のみで保持し、永続化しない)。</param>
        public UserSettingsModelSelectionStore(AppSettings settings, IAppContext appContext = null)
        {
            _settings = settings;
            _appContext = appContext;
        }

        /// <summary>設定ファイルにモデル選択セクションがまだ無ければ新設して返す。</summary>
        private ModelSelectionSettings Section()
        {
            if (_settings == null) return null;
            // The section is created lazily and stored back, so later reads and saves share one
            // instance; with null settings this returns null, which every caller treats as nothing
            // to do.
            return _settings.ModelSelection ?? (_settings.ModelSelection = new ModelSelectionSettings());
        }

        /// <inheritdoc cref="IModelSelectionStore.GetRememberedModelName"/>
        public string GetRememberedModelName(ModelSelectionSlot slot)
        {
            // Returns null when settings are absent; otherwise the section's Get decides the
            // result for a slot that has never been set.
            return Section()?.Get(slot);
        }

        /// <inheritdoc cref="IModelSelectionStore.Remember"/>
        public void Remember(ModelSelectionSlot slot, string modelName)
        {
            ModelSelectionSettings section = Section();
            // 空白(null・空文字・空白のみ)は不正値として無視する。
            if (section == null || string.IsNullOrWhiteSpace(modelName))
            {
                return;
            }
            // The comparison is ordinal, so "Model" and "model" count as different and trigger a
            // save.
            if (string.Equals(section.Get(slot), modelName, System.StringComparison.Ordinal))
            {
                return; // 変更なしは保存しない
            }
            // The in-memory value is updated before saving, so the file write contains the new
            // name.
            section.Set(slot, modelName);
            Save(slot, modelName);
        }

        /// <inheritdoc cref="IModelSelectionStore.Forget"/>
        public void Forget(ModelSelectionSlot slot)
        {
            ModelSelectionSettings section = Section();
            if (section == null)
            {
                return;
            }
            // Remove's result gates the save, so forgetting a slot that was never set writes
            // nothing.
            if (!section.Remove(slot))
            {
                return; // 記憶が無ければ保存しない
            }
            // No model name is passed here, so a failed save after a removal is logged with
            // "(解除)".
            Save(slot);
        }

        private void Save(ModelSelectionSlot slot, string modelName = null)
        {
            // メモリ上のみで試験実行している場合はエラー扱いにせず、単にスキップする。
            if (_appContext == null || _settings == null) return;
            // A failed write is only logged, and the in-memory change stays, so the new value is
            // still returned for the rest of the session even though the file is stale.
            try
            {
                // ユーザー設定ファイルへ即時永続化する。
                _settings.SaveUserSettingsToFile(_appContext.UserSettingsFilePath);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[ModelSelection] モデル選択の保存に失敗: {Slot}={ModelName}",
                    slot, modelName ?? "(解除)");
            }
        }
    }
}
