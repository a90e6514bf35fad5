using CommunityToolkit.Mvvm.Input;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 学習実行(ボタン操作)を担うコントローラーのインターフェース。<br/>
/// コマンド配線・学習本体の実行・キャンセル等の<b>操作系</b>のみを切り出したもの。<br/>
/// 再開可能セッション管理も「続きから学習する」トリガとして本コントローラーに含める。
/// </summary>
public interface ITrainingExecutionController
{
    /// <summary>学習開始コマンド</summary>
    IAsyncRelayCommand StartTrainingCommand { get; }

    /// <summary>
    /// 指定エントリでセッションの再開を実行する。
    /// </summary>
    System.Threading.Tasks.Task ResumeTrainingAsync(ITrainingEntry entry);

    /// <summary>
    /// 現在の状態で再開が可能かどうか
    /// </summary>
    bool CanResumeTraining();

    /// <summary>学習キャンセルコマンド（学習中のみ有効）</summary>
    IRelayCommand CancelTrainingCommand { get; }

    /// <summary>特徴量重要度計算スキップコマンド（学習中かつ特徴量重要度計算中のみ有効）</summary>
    IRelayCommand SkipFeatureImportanceCommand { get; }

    /// <summary>学習実行履歴を再読込する</summary>
    System.Threading.Tasks.Task RefreshRunHistoryAsync();

    /// <summary>再開可能セッション一覧を更新する</summary>
    System.Threading.Tasks.Task RefreshResumableSessionsAsync();
}
