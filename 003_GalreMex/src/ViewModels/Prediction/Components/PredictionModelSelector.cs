/*
 * Keeps the list of saved models offered for prediction and the one currently selected, and
 * derives from that selection whether it can be used and which warning or block reason to show.
 * LoadModels rebuilds the list and lets the selection memory choose the initial model.
 * RefreshModels tries first to keep the current selection when an entry with the same name and
 * creation time is still listed; otherwise it reloads and reselects by name. Every change of
 * SelectedModel goes through OnSelectedModelChanged, and list rebuilds run inside BeginRestore
 * scopes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Inference;
using GalreMex.Services.Settings;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalreMex.ViewModels.Prediction.Components;

public partial class PredictionModelSelector : ObservableObject
{
    /// <summary>
    /// Each property named here reads SelectedModel, so bindings re-read it whenever the selection
    /// changes; any new property derived from the selection needs adding to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedModel), nameof(IsModelUsableForPrediction), nameof(PostRaceWarningMessage), nameof(HorseWeightWarningMessage), nameof(CatalogWarningMessage), nameof(SelectionBlockReason), nameof(RuntimeBlockReason))]
    private SavedModelInfo? _selectedModel;

    /// <summary>直前に選ばれていたモデル。</summary>
    public SavedModelInfo? PreviousSelectedModel { get; private set; }

    /// <summary>選択記憶を有効化し、以前選ばれたモデルを覚えさせる。</summary>
    public void UseSelectionMemory(IModelSelectionStore store, ModelSelectionSlot slot)
        => _memory.Attach(store, slot);

    /// <summary>選択を解除し、記憶も消去する。</summary>
    public void ForgetSelection()
    {
        // The null assignment reaches OnSelectedModelChanged, which hands null to the memory
        // before Forget runs.
        SelectedModel = null;
        _memory.Forget();
    }

    public ObservableCollection<SavedModelInfo> SavedModels { get; } = new();

    private readonly ModelSelectionMemory _memory = new();

    /// <summary>
    /// Passed to every PickInitial call made by this class.
    /// </summary>
    public bool AutoSelectDefaultModel { get; init; } = true;

    public bool HasSelectedModel => SelectedModel is not null;

    /// <summary>
    /// True only when a model is selected, uses no post-race columns, is catalog compatible and the
    /// runtime gate reports no reason.
    /// </summary>
    public bool IsModelUsableForPrediction =>
        SelectedModel is not null
        && !SelectedModel.ContainsPostRaceColumns
        && SelectedModel.IsCatalogCompatible
        && RuntimeBlockReason.Length == 0;

    /// <summary>
    /// Handed to TorchSharpModelRuntimeGate.GetBlockReason on each read of RuntimeBlockReason; it
    /// can be replaced after construction.
    /// </summary>
    public Func<LibtorchRuntimeAvailability> GetLibtorchRuntimeAvailability { get; set; }
        = LibtorchRuntimeInventory.Evaluate;

    /// <summary>
    /// The runtime gate is consulted only after the catalog and post-race checks pass, so those
    /// cases show their own message in SelectionBlockReason instead.
    /// </summary>
    public string RuntimeBlockReason
        => SelectedModel is null || !SelectedModel.IsCatalogCompatible || SelectedModel.ContainsPostRaceColumns
            ? string.Empty
            : TorchSharpModelRuntimeGate.GetBlockReason(SelectedModel, GetLibtorchRuntimeAvailability);

    /// <summary>同梱された libtorch の最新状態を読み直し、実行時不可判定を再評価する。一覧を作り直さず、モデル中身の再読込も行わない。</summary>
    public void RefreshRuntimeAvailability()
    {
        // These properties are computed on each read, so raising notifications is enough to make
        // bindings evaluate the runtime check again.
        OnPropertyChanged(nameof(RuntimeBlockReason));
        OnPropertyChanged(nameof(SelectionBlockReason));
        OnPropertyChanged(nameof(IsModelUsableForPrediction));
    }

    public string CatalogWarningMessage
        => SelectedModel is not null && !SelectedModel.IsCatalogCompatible
            ? "このモデルは現在の特徴量カタログと互換性がないため使用できません。モデルを再学習してください。"
            : string.Empty;

    /// <summary>選択したモデルが使えない理由（カタログ非互換／未来情報の使用／libtorch が利用できない）。</summary>
    public string SelectionBlockReason =>
        SelectedModel is null
            ? string.Empty
            : !SelectedModel.IsCatalogCompatible
                ? CatalogWarningMessage
                : SelectedModel.ContainsPostRaceColumns
                    ? PostRaceWarningMessage
                    : RuntimeBlockReason;

    public string PostRaceWarningMessage
    {
        get
        {
            if (SelectedModel is null || !SelectedModel.ContainsPostRaceColumns)
            {
                return string.Empty;
            }

            var columns = SelectedModel.GetUsedPostRaceColumns();
            // Column names are joined with the Japanese enumeration comma.
            return $"このモデルは未来情報（{string.Join("、", columns)}）を使用しているため予測には使用できません";
        }
    }

    public string HorseWeightWarningMessage
        => SelectedModel is null || !SelectedModel.RequiresHorseWeight
            ? string.Empty
            : "このモデルは馬体重を使用しています。馬体重発表前のレースは予測対象から除外されます。";

    public void LoadModels(IModelStorageService modelStorageService)
        => LoadModels(modelStorageService.GetAllSavedModels());

    public void LoadModels(IReadOnlyList<SavedModelInfo> models)
    {
        // 一覧の再構築中の選択変更を記憶に書き込まないよう BeginRestore で囲う
        using var _ = _memory.BeginRestore();

        SavedModels.Clear();
        // Clearing before refilling means no reference to an item from the old list stays
        // selected.
        SelectedModel = null;

        foreach (var model in models)
        {
            SavedModels.Add(model);
        }

        // Assigned while the restore scope is still open.
        SelectedModel = _memory.PickInitial(SavedModels, AutoSelectDefaultModel);
    }

    /// <summary>
    /// This overload always reapplies, skipping the reference check of the list overload below.
    /// </summary>
    public void RefreshModels(IModelStorageService modelStorageService)
        => RefreshModelsCore(modelStorageService.GetAllSavedModels());

    /// <summary>一覧に最後に適用した配列。参照が同じなら再適用を飛ばす。</summary>
    private IReadOnlyList<SavedModelInfo>? _lastAppliedModels;

    public void RefreshModels(IReadOnlyList<SavedModelInfo> models)
    {
        // Identity only: passing the same list instance again does nothing, while a new instance
        // with equal contents is still applied.
        if (ReferenceEquals(models, _lastAppliedModels))
        {
            return;
        }

        RefreshModelsCore(models);
    }

    private void RefreshModelsCore(IReadOnlyList<SavedModelInfo> models)
    {
        // Recorded before applying, so a repeat call with this instance is skipped.
        _lastAppliedModels = models;
        var previousSelection = SelectedModel;

        if (previousSelection is not null && CanPreserveSelection(models, previousSelection))
        {
            // SelectedModel is moved to the matching instance of the new list inside a restore scope,
            // so nothing new is written to memory.
            using var preserveGuard = _memory.BeginRestore();
            ReplaceSavedModelsPreservingSelection(models);
            // Points the selection at the matching instance of the new list, so it is an element
            // of SavedModels rather than the old object.
            SelectedModel = FindSameEntity(models, previousSelection);
            return;
        }

        using var restoreGuard = _memory.BeginRestore();

        // Captured first because LoadModels sets SelectedModel to null.
        var selectedName = previousSelection?.Name;

        LoadModels(models);

        // 記憶から選択が復元された場合は名称による再選択を行わない
        if (_memory.LastPickRestoredFromMemory)
        {
            return;
        }

        // Fallback picks the first entry with the same name, even if its creation time differs, as
        // after retraining under the same name.
        if (!string.IsNullOrEmpty(selectedName))
        {
            foreach (var model in SavedModels)
            {
                if (model.Name == selectedName)
                {
                    SelectedModel = model;
                    break;
                }
            }
        }
    }

    /// <summary>選択モデルと同一（名称＋作成日時）の項目が新一覧に残っており、記憶からの復元が別のモデルを指していなければ true。</summary>
    private bool CanPreserveSelection(IReadOnlyList<SavedModelInfo> models, SavedModelInfo previousSelection)
    {
        if (FindSameEntity(models, previousSelection) is not SavedModelInfo matched)
        {
            return false;
        }

        // Called only to learn what the memory would choose; the result is compared but never
        // assigned.
        var restored = _memory.PickInitial(models, AutoSelectDefaultModel);

        // Example: model A is selected and still listed, but the memory restores model B; this
        // returns false, so the refresh goes through LoadModels and B is selected.
        return !_memory.LastPickRestoredFromMemory || restored is null || IsSameEntity(restored, matched);
    }

    private void ReplaceSavedModelsPreservingSelection(IReadOnlyList<SavedModelInfo> models)
    {
        SavedModels.Clear();
        foreach (var model in models)
        {
            SavedModels.Add(model);
        }
    }

    private static bool IsSameEntity(SavedModelInfo a, SavedModelInfo b)
        => string.Equals(a.Name, b.Name, StringComparison.Ordinal)
        && a.CreatedAt == b.CreatedAt;

    /// <summary>選択モデルと同一（名称＋作成日時）の項目を返す。見つからなければ null。名称だけで済ませると、上書き再学習で作成日時だけが変わったモデルを同一として拾う。</summary>
    private static SavedModelInfo? FindSameEntity(IReadOnlyList<SavedModelInfo> models, SavedModelInfo target)
    {
        foreach (var model in models)
        {
            if (IsSameEntity(model, target))
            {
                return model;
            }
        }

        return null;
    }

    /// <summary>選択変更時に直前の選択を保持し、新しい選択を記憶に記録する。</summary>
    partial void OnSelectedModelChanged(SavedModelInfo? oldValue, SavedModelInfo? newValue)
    {
        // Updated on every change, including those made during list rebuilds.
        PreviousSelectedModel = oldValue;
        _memory.Remember(newValue);
    }
}
