using System;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// <see cref="RaceListManager"/> がレース表示要求（一覧のダブルクリック / Enter キー）を
/// 通知するイベント引数
/// </summary>
public sealed class RaceDisplayRequestedEventArgs : EventArgs
{
    /// <summary>
    /// 表示要求のあったレース
    /// </summary>
    public RaceListItem Item { get; }

    /// <summary>
    /// <see cref="RaceDisplayRequestedEventArgs"/> の新しいインスタンスを初期化します
    /// </summary>
    /// <param name="item">表示要求のあったレース</param>
    public RaceDisplayRequestedEventArgs(RaceListItem item)
    {
        // A null item is rejected here so that handlers can read Item without a null check.
        Item = item ?? throw new ArgumentNullException(nameof(item));
    }
}
