using GalreMex.Services.Training.Runs;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 学習実行履歴（Run）を管理するマネージャーのインターフェース
/// </summary>
public interface IRunHistoryManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 学習実行履歴のコレクション（新しい順）
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<Run> Runs { get; }

    /// <summary>
    /// 選択されている学習実行履歴
    /// </summary>
    Run? SelectedRun { get; set; }

    /// <summary>
    /// 学習実行履歴が存在するかどうか
    /// </summary>
    bool HasRuns { get; }

    /// <summary>
    /// 学習実行履歴が選択されているかどうか
    /// </summary>
    bool HasSelectedRun { get; }

    /// <summary>
    /// 完了数
    /// </summary>
    int CompletedCount { get; }

    /// <summary>
    /// 失敗数
    /// </summary>
    int FailedCount { get; }

    /// <summary>
    /// 中断数
    /// </summary>
    int CancelledCount { get; }

    /// <summary>
    /// 学習実行履歴リストを設定します
    /// </summary>
    void SetRuns(System.Collections.Generic.IEnumerable<Run> runs);

    /// <summary>
    /// 学習実行履歴を1件追加します（先頭に追加）
    /// </summary>
    void AddRun(Run run);

    /// <summary>
    /// 既存の学習実行履歴を更新します
    /// </summary>
    void UpdateRun(Run run);

    /// <summary>
    /// 学習実行履歴をリストから削除します
    /// </summary>
    void RemoveRun(string runId);

    /// <summary>
    /// 学習実行履歴情報をクリアします
    /// </summary>
    void Clear();
}
