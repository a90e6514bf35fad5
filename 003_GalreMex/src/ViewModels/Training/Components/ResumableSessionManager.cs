/*
 * Holds the list of resumable tuning sessions and the selected one for binding, plus flags telling
 * the view whether any exist and whether one is chosen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 学習続行用セッション情報を管理するコンポーネント実装。
/// </summary>
public partial class ResumableSessionManager : ObservableObject, IResumableSessionManager
{
    /// <summary>
    /// 再開可能なセッション情報リスト。
    /// </summary>
    public ObservableCollection<TuningSession> Sessions { get; } = [];

    /// <summary>
    /// 現在選択されている再開用セッション情報。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSession))]
    private TuningSession? _selectedSession;

    /// <summary>
    /// セッション情報リストにアイテムが存在するか。
    /// </summary>
    public bool HasSessions => Sessions.Count > 0;

    /// <summary>
    /// 再開用セッションが選択されているか。
    /// </summary>
    public bool HasSelectedSession => SelectedSession != null;

    /// <inheritdoc />
    public void SetSessions(IEnumerable<TuningSession> sessions)
    {
        // The selection is cleared before the list is emptied, so it never points at a session
        // missing from Sessions; HasSelectedSession is notified through its attribute.
        SelectedSession = null;
        Sessions.Clear();
        foreach (var session in sessions)
        {
            Sessions.Add(session);
        }
        // HasSessions is a computed property that the collection does not announce, so it must be
        // raised by hand after repopulating.
        OnPropertyChanged(nameof(HasSessions));
    }

    /// <inheritdoc />
    public void Clear()
    {
        SelectedSession = null;
        Sessions.Clear();
        OnPropertyChanged(nameof(HasSessions));
    }
}
