using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Tuning;

/// <summary>
/// チューニングセッション（中断・再開用の途中経過）の保存先
/// </summary>
public interface ITuningSessionService
{
    /// <summary>
    /// セッションを保存する（同じ SessionId があれば上書き）
    /// </summary>
    Task SaveSessionAsync(TuningSession session);

    /// <summary>
    /// 再開可能なセッション（<see cref="TuningSession.CanResume"/>）を新しい順に取得する
    /// </summary>
    Task<IReadOnlyList<TuningSession>> GetResumableSessionsAsync();

    /// <summary>
    /// セッションを削除する（存在しなければ何もしない）
    /// </summary>
    Task DeleteSessionAsync(string sessionId);
}
