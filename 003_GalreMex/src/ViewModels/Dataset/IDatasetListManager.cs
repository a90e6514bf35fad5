using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using GalreMex.Infrastructure;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセット一覧（フォルダ内の *.oaidata）と選択状態の管理
/// </summary>
public interface IDatasetListManager {
    /// <summary>データセット一覧</summary>
    ObservableCollection<DatasetItem> Datasets { get; }

    /// <summary>選択中のデータセット</summary>
    DatasetItem? SelectedDataset { get; set; }

    /// <summary>選択中のデータセットがあるか</summary>
    bool HasSelectedDataset { get; }

    /// <summary>選択変更の通知</summary>
    event Action? SelectionChanged;

    /// <summary>指定フォルダからデータセット一覧を読み込む</summary>
    void LoadDatasets(string directory);

    /// <summary>
    /// 指定フォルダ直下のデータセットを複数件削除し、1件ごとの結果を返す。削除後は選択を解除して一覧を読み直す
    /// </summary>
    IReadOnlyList<DeletionItemResult> DeleteDatasets(IReadOnlyCollection<DatasetItem> datasets, string directory);
}
