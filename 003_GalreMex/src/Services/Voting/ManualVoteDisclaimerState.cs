namespace GalreMex.Services.Voting;

/// <summary>
/// 手動投票免責確認をアプリケーション生存中の運用状態として保持する。
/// </summary>
/// <remarks>
/// リリースノートの確認や設定編集の状態をここへ混入させない(<c>AutoVoteReleaseNotesDialogStatePolicy</c> と同じ方針)。
/// 再起動後は空から始めるため、利用者の同意は永続化しない。
/// </remarks>
public sealed class ManualVoteDisclaimerState
{
    /// <summary>
    /// Nothing ever sets this back to false, so acceptance lasts until the process exits.
    /// </summary>
    private bool _isAccepted;

    /// <summary>
    /// 現在のアプリ起動中に免責確認が済んでいるか。
    /// </summary>
    public bool IsAcceptedInSession => _isAccepted;

    /// <summary>
    /// この起動中は免責確認を省略できるように記録する。
    /// </summary>
    public void MarkAccepted()
    {
        _isAccepted = true;
    }
}
