using System;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// <see cref="RaceListManager"/> が指定日の開催レース一覧の読込完了を通知するイベント引数
/// </summary>
public sealed class RacesLoadedForDateEventArgs : EventArgs
{
    /// <summary>読み込み対象の日付（YYYYMMDD形式）</summary>
    public int Date { get; }

    /// <summary>
    /// <see cref="RacesLoadedForDateEventArgs"/> の新しいインスタンスを初期化します
    /// </summary>
    /// <param name="date">読み込んだ日付（YYYYMMDD形式）</param>
    public RacesLoadedForDateEventArgs(int date)
    {
        // The value is stored as given; nothing here checks that it is a real calendar date in
        // YYYYMMDD form.
        Date = date;
    }
}
