using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Nordatra.WpfFoundation.Collections;

/// <summary>
/// 複数件の追加・置換を 1 回の変更通知（Reset）で済ませる <see cref="ObservableCollection{T}"/>。
/// 一覧を丸ごと差し替えるときに、1 件ごとの再描画を避けるために使う。
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// <paramref name="items"/> を末尾へまとめて追加し、1 回だけ通知する。0 件なら通知しない。
    /// </summary>
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        var added = false;
        foreach (var item in items)
        {
            Items.Add(item);
            added = true;
        }

        if (added)
        {
            RaiseReset();
        }
    }

    /// <summary>
    /// 中身を <paramref name="items"/> に置き換え、1 回だけ通知する（空なら空にする）。
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();
        // Materialised first, so a source that enumerates this collection itself still works.
        var snapshot = new List<T>(items);
        Items.Clear();
        foreach (var item in snapshot)
        {
            Items.Add(item);
        }

        RaiseReset();
    }

    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
