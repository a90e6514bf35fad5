using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 保存済みモデルを管理するマネージャーのインターフェース
/// </summary>
public interface ISavedModelManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 保存済みモデルのコレクション
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<SavedModelInfo> SavedModels { get; }

    /// <summary>
    /// 選択されているモデル
    /// </summary>
    SavedModelInfo? SelectedModel { get; set; }

    /// <summary>
    /// モデルが選択されているかどうか
    /// </summary>
    bool HasSelectedModel { get; }

    /// <summary>
    /// 保存時のモデル名
    /// </summary>
    string ModelSaveName { get; set; }

    /// <summary>
    /// 学習結果が存在するかどうか
    /// </summary>
    bool HasTrainingResult { get; set; }

    /// <summary>
    /// モデルを保存可能かどうか
    /// </summary>
    bool CanSave { get; }

    /// <summary>
    /// 保存済みモデルを設定します
    /// </summary>
    void SetModels(System.Collections.Generic.IEnumerable<SavedModelInfo> models);

    /// <summary>
    /// 学習結果をクリアします
    /// </summary>
    void ClearResult();
}
