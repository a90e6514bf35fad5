/*
 * Holds saved training runs and the selected run for binding, with per-status counts. The counts
 * and HasRuns are computed on every read by scanning Runs, and nothing announces them
 * automatically, so each method that changes Runs raises their change notifications itself. Runs
 * added one at a time go to the front, while SetRuns keeps the order of its input.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Training.Runs;
using GalreMex.ViewModels.Training.Components.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalreMex.ViewModels.Training.Components;

/// <summary>
/// 過去の学習ラン履歴の保持状態と管理を行うコンポーネント実装。
/// </summary>
public partial class RunHistoryManager : ObservableObject, IRunHistoryManager
{
    /// <summary>
    /// 保存済み学習ランリスト。
    /// </summary>
    public ObservableCollection<Run> Runs { get; } = [];

    /// <summary>
    /// 現在選択されている学習ラン。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRun))]
    private Run? _selectedRun;

    /// <summary>
    /// 履歴にランが存在するか。
    /// </summary>
    public bool HasRuns => Runs.Count > 0;

    /// <summary>
    /// 学習ラン履歴が選択されているか。
    /// </summary>
    public bool HasSelectedRun => SelectedRun != null;

    /// <summary>
    /// 完了したランの数。
    /// </summary>
    public int CompletedCount => Runs.Count(r => r.Status == RunStatus.Completed);

    /// <summary>
    /// 失敗したランの数。
    /// </summary>
    public int FailedCount => Runs.Count(r => r.Status == RunStatus.Failed);

    /// <summary>
    /// キャンセルされたランの数。
    /// </summary>
    public int CancelledCount => Runs.Count(r => r.Status == RunStatus.Cancelled);

    /// <inheritdoc />
    public void SetRuns(IEnumerable<Run> runs)
    {
        // The selection is dropped first so it cannot refer to a run from the old list.
        SelectedRun = null;
        Runs.Clear();
        foreach (var run in runs)
        {
            Runs.Add(run);
        }

        OnPropertyChanged(nameof(HasRuns));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(CancelledCount));
    }

    /// <inheritdoc />
    public void AddRun(Run run)
    {
        // Inserting at index 0 keeps the newest run at the top of the list.
        Runs.Insert(0, run);
        OnPropertyChanged(nameof(HasRuns));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(CancelledCount));
    }

    /// <inheritdoc />
    public void UpdateRun(Run run)
    {
        // This is a linear search by RunId that stops at the first match. If no run has that id,
        // the call does nothing and the run is not added.
        int index = -1;
        for (int i = 0; i < Runs.Count; i++)
        {
            if (Runs[i].RunId == run.RunId)
            {
                index = i;
                break;
            }
        }
        if (index >= 0)
        {
            // Replacing in place keeps the count unchanged, so HasRuns is not raised; only the
            // status counts can differ. SelectedRun is not touched and keeps the object it already
            // held.
            Runs[index] = run;
            OnPropertyChanged(nameof(CompletedCount));
            OnPropertyChanged(nameof(FailedCount));
            OnPropertyChanged(nameof(CancelledCount));
        }
    }

    /// <inheritdoc />
    public void RemoveRun(string runId)
    {
        // Only the first run with a matching id is removed; an unknown id is ignored.
        var run = Runs.FirstOrDefault(r => r.RunId == runId);
        if (run != null)
        {
            // The selection is cleared only when it is the run being removed.
            if (SelectedRun?.RunId == runId)
            {
                SelectedRun = null;
            }
            Runs.Remove(run);
            OnPropertyChanged(nameof(HasRuns));
            OnPropertyChanged(nameof(CompletedCount));
            OnPropertyChanged(nameof(FailedCount));
            OnPropertyChanged(nameof(CancelledCount));
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        SelectedRun = null;
        Runs.Clear();
        OnPropertyChanged(nameof(HasRuns));
        OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(CancelledCount));
    }
}
