/*
 * Decides whether a race's entry list is still provisional, with gate and horse numbers not yet
 * fixed, by comparing its DataKubun ordinally with "1"; a null race is treated as not pending.
 */
using System;
using JvLinkWrapper.Models;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// レースの出馬表確定状況（RA.data_kubun）の判定ヘルパー。
/// data_kubun=1（出馬表データ）は枠番・馬番が未確定で、開催前日 12:00 以降のデータ同期で確定する。
/// </summary>
public static class RaceEntryListStatus
{
    public const string DataKubunEntryListOnly = "1";

    public const string PendingDescription = "枠番・馬番が未確定（開催前日 12:00 以降にデータ同期）";

    /// <summary>出馬表確定前（data_kubun=1）かどうか。</summary>
    public static bool IsEntryListPending(RA? race)
        => race != null && string.Equals(race.DataKubun, DataKubunEntryListOnly, StringComparison.Ordinal);
}
