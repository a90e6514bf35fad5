/*
 * Pairs the vote history rows with a load-failure flag, so partly read history can be told apart.
 */
using System.Collections.Generic;
using Nordatra.Ipat;

namespace GalreMex.Services.WeeklyPrediction.Models;

/// <summary>
/// 投票履歴の付加表示を不完全な情報と区別できる取得結果です。
/// </summary>
public sealed class VoteHistorySnapshot
{
    /// <summary>投票履歴ファイルから読み取った行。</summary>
    public IReadOnlyList<VoteHistoryEntry> Entries { get; }

    /// <summary>読み取りを完走できなかったか。</summary>
    public bool LoadFailed { get; }

    public VoteHistorySnapshot(IReadOnlyList<VoteHistoryEntry>? entries, bool loadFailed)
    {
        // A null entry list becomes an empty array, so Entries is never null.
        Entries = entries ?? System.Array.Empty<VoteHistoryEntry>();
        LoadFailed = loadFailed;
    }
}
