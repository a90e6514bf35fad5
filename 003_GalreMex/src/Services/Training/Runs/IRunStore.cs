namespace GalreMex.Services.Training.Runs;

/// <summary>
/// 学習ランの保存先
/// </summary>
public interface IRunStore
{
    /// <summary>ランを保存する（同じ RunId があれば上書き）</summary>
    Task SaveRunAsync(Run run);

    /// <summary>すべてのランを新しい順に取得する</summary>
    Task<IReadOnlyList<Run>> GetAllRunsAsync();

    /// <summary>ランを削除する（存在しなければ何もしない）</summary>
    Task DeleteRunAsync(string runId);

    /// <summary>
    /// 指定時刻より前に始まり Running のまま残ったランを Failed にする。更新件数を返す
    /// </summary>
    Task<int> MarkInterruptedRunsAsync(DateTime startedBefore);
}
