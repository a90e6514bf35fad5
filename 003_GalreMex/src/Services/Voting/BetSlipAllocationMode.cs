namespace GalreMex.Services.Voting;

/// <summary>買い目ウィンドウで合計金額を各買い目へ配分する方式 (<see cref="BetSlipWeights"/>)。</summary>
public enum BetSlipAllocationMode
{
    /// <summary>均等額。</summary>
    Equal,

    /// <summary>払戻均等。</summary>
    EqualPayout,

    /// <summary>推定勝率比。</summary>
    Probability,

    /// <summary>推奨賭け金比 (ケリー基準)。</summary>
    Kelly,
}
