using System;
using System.Collections.Generic;

namespace GalreMex.Services.Voting;

/// <summary>買い目ウィンドウからの投票の経路 (<see cref="BetSlipVoteService"/>)。</summary>
public interface IBetSlipVoter
{
    /// <summary>投票ゲートの判定材料が変わったときに発生する。</summary>
    event EventHandler? GateChanged;

    /// <summary>即時投票のスコープで投票ゲートを評価する。</summary>
    VotingGateResult EvaluateGate();

    /// <summary>
    /// 金額を配分した買い目で投票確認画面を開く。表示する誤りの文言を返し、
    /// 確認画面を開いたときやユーザーが取りやめたときは null を返す。
    /// </summary>
    string? Vote(
        IReadOnlyList<BetSlipAllocatedLine> lines,
        Func<bool> confirmDisclaimer,
        Func<bool> confirmDuplicate,
        Action<IReadOnlyCollection<string>> onVoted);

    /// <summary>最新の取消情報で消えた買い目の投票券キーを返す。</summary>
    IReadOnlyCollection<string> FindScratchedTicketKeys(IReadOnlyList<BetSlipEntry> entries);
}
