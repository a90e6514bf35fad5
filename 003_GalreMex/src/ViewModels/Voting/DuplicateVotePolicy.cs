namespace GalreMex.ViewModels.Voting;

/// <summary>
/// 同一レースで既に投票済みの票があった場合の挙動設定
/// </summary>
public enum DuplicateVotePolicy
{
    /// <summary>
    /// 既に投票済みのレースはスキップする。
    /// </summary>
    BlockRace = 0,

    /// <summary>
    /// 重複する票を警告表示のみとし、票選択の候補からは外さない。
    /// </summary>
    WarnOnDuplicateTicket = 1,
}
