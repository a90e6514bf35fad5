using System;
using System.Collections.Generic;

namespace GalreMex.Services.Voting;

/// <summary>
/// 監視対象レース行の除外チェックをアプリケーション生存期間だけ保持する。
/// </summary>
/// <remarks>
/// レース詳細は外部ウィンドウへ一時退避され OwnerWindow へ復帰するため、モニタリング画面は閉じない。
/// そのため WPF 要素のプロパティではなく、操作記憶と現在の投票実行から導出する operation state として保持する。
/// 自動投票 Runner へ渡した除外リストは起動後の手動切替を含めて同期的に評価するため、次に確認させる
/// 投票ゲートへ同期してから進捗追跡を開始する必要はない。再起動後は空から始める。
/// </remarks>
public sealed class RaceExclusionMemory
{
    /// <summary>
    /// <paramref name="raceId"/> が現在 アプリケーション生存期間中に除外されているかを返す。
    /// </summary>
    public bool IsExcluded(string raceId) =>
        !string.IsNullOrEmpty(raceId) && _excludedRaceIds.Contains(raceId);

    /// <summary>
    /// <paramref name="raceId"/> の除外状態を <paramref name="excluded"/> に設定する。
    /// <paramref name="raceId"/> が空文字・null のときは何もしない。
    /// </summary>
    public void SetRaceExcluded(string raceId, bool excluded)
    {
        // A null or empty race id is ignored, which matches IsExcluded treating such ids as not
        // excluded.
        if (string.IsNullOrEmpty(raceId)) return;
        // Setting the same state twice is harmless because the set operations make this
        // idempotent.
        if (excluded) _excludedRaceIds.Add(raceId);
        else _excludedRaceIds.Remove(raceId);
    }

    /// <summary>
    /// Ordinal comparison makes race ids match exactly. The set lives only in memory and starts
    /// empty on each launch.
    /// </summary>
    private readonly HashSet<string> _excludedRaceIds = new(StringComparer.Ordinal);
}
