namespace GalreMex.Services.Voting;

/// <summary>投票ゲートを評価する場面。</summary>
public enum VotingGateScope
{
    /// <summary>投票をその場で送信する場面。メンテナンス中は不可。</summary>
    ImmediateSubmission,

    /// <summary>投票モード (監視) を有効にする場面。メンテナンスでは止めない。</summary>
    ModeActivation,
}
