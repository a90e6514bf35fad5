using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 再開可能セッションを管理するマネージャーのインターフェース
/// </summary>
public interface IResumableSessionManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 再開可能なセッションのコレクション
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<TuningSession> Sessions { get; }

    /// <summary>
    /// 選択されているセッション
    /// </summary>
    TuningSession? SelectedSession { get; set; }

    /// <summary>
    /// セッションが存在するかどうか
    /// </summary>
    bool HasSessions { get; }

    /// <summary>
    /// セッションが選択されているかどうか
    /// </summary>
    bool HasSelectedSession { get; }

    /// <summary>
    /// セッションを設定します
    /// </summary>
    void SetSessions(System.Collections.Generic.IEnumerable<TuningSession> sessions);

    /// <summary>
    /// セッション情報をクリアします
    /// </summary>
    void Clear();
}
