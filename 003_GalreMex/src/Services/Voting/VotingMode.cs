namespace GalreMex.Services.Voting;

/// <summary>自動投票の動作モード。</summary>
public enum VotingMode
{
    /// <summary>自動投票しない。</summary>
    Off,

    /// <summary>半自動: 締切前に投票確認画面を提示し、ユーザーの確認で投票する。</summary>
    SemiAuto,

    /// <summary>全自動: 確認画面を経ずに投票する。</summary>
    FullAuto,
}
