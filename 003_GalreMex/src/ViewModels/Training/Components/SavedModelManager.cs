/*
 * Holds the saved model list, the selected model, the save name being typed and whether a training
 * result exists. CanSave combines the last two and is re-announced whenever either changes.
 * SetModels swaps in a fresh list but tries to keep the user's selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 保存済み学習モデル一覧の管理と状態保持を行うコンポーネント実装。
/// </summary>
public partial class SavedModelManager : ObservableObject, ISavedModelManager
{
    /// <summary>
    /// ユーザーが保存済みで参照可能な学習モデル一覧。
    /// </summary>
    public ObservableCollection<SavedModelInfo> SavedModels { get; } = [];

    /// <summary>
    /// 現在選択されている保存済みモデル。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedModel))]
    private SavedModelInfo? _selectedModel;

    /// <summary>
    /// モデル保存名の入力内容。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private string _modelSaveName = string.Empty;

    /// <summary>
    /// 直前の学習実行による結果が存在しているか。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool _hasTrainingResult;

    /// <summary>
    /// 保存済みモデルが選択されているか。
    /// </summary>
    public bool HasSelectedModel => SelectedModel != null;

    /// <summary>
    /// 現在入力されているモデル名で保存ボタンを有効化すべきか。
    /// </summary>
    public bool CanSave => HasTrainingResult && !string.IsNullOrWhiteSpace(ModelSaveName);

    /// <inheritdoc />
    public void SetModels(IEnumerable<SavedModelInfo> models)
    {
        // The old selection is kept because the new list holds different objects, so reference
        // matching would fail.
        SavedModelInfo? oldSelected = SelectedModel;
        // Clearing first keeps the selection from ever pointing at an item that was removed.
        SelectedModel = null;

        SavedModels.Clear();
        foreach (var info in models)
        {
            SavedModels.Add(info);
        }

        if (oldSelected != null)
        {
            // If no entry matches, the selection stays null.
            SelectedModel = FindSameEntity(oldSelected);
        }
    }

    /// <summary>
    /// 同一の保存済みモデルエンティティを探索します。
    /// </summary>
    /// <param name="target">探索対象の保存済みモデル。</param>
    /// <returns>見つかった同一エンティティ。存在しない場合は null。</returns>
    private SavedModelInfo? FindSameEntity(SavedModelInfo target)
    {
        foreach (var item in SavedModels)
        {
            // A match needs an identical name under ordinal, case-sensitive comparison ("Model"
            // and "model" differ) and an equal CreatedAt.
            if (string.Equals(item.Name, target.Name, StringComparison.Ordinal) &&
                item.CreatedAt == target.CreatedAt)
            {
                return item;
            }
        }
        return null;
    }

    /// <inheritdoc />
    public void ClearResult()
    {
        // Both assignments re-raise CanSave, which ends up false.
        HasTrainingResult = false;
        ModelSaveName = string.Empty;
    }
}
