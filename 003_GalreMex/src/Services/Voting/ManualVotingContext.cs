/*
 * Bundles everything a manual vote needs and passes it around as one object. The five required
 * dependencies are checked at construction. Each optional one is replaced with a neutral default,
 * so consumers can call every delegate and property without null checks. IsUnderMaintenance and
 * EvaluateGate cache nothing: each access goes back to GateSource, which keeps the maintenance
 * check and the aggregate gate tied to one source.
 */
using System;
using Nordatra.Ipat;

namespace GalreMex.Services.Voting;

/// <summary>
/// 手動投票(即時整形券投票)に必要なゲートウェイと履歴保存先をまとめる。
/// </summary>
public sealed class ManualVotingContext
{
    /// <summary>
    /// ゲートウェイと履歴保存先を指定して<see cref="ManualVotingContext"/>を初期化する。
    /// </summary>
    /// <param name="votingService">投票の実行先ゲートウェイ。</param>
    /// <param name="historyStore">履歴と冪等性のキー保存先。本番は<see cref="VoteHistoryStore"/>。</param>
    /// <param name="presenter">危険確認の結果を経由する表現部。</param>
    /// <param name="disclaimerState">アプリ生存中の免責確認状態。</param>
    /// <param name="gateSource">メンテナンス中であること等を毎回の投票直前に評価するゲート根拠。</param>
    /// <param name="nowProvider">現在時刻の既定値。未指定時は<see cref="DateTime.Now"/>を用いる。</param>
    /// <param name="isVotingMonitoringActive">監視中であることを返す判定。既定は<c>false</c>。</param>
    /// <param name="votingSettingsProvider">投票設定の既定値プロバイダー。省略時は<c>null</c>を返す。</param>
    /// <param name="betSlipCart">買い目ウィンドウへ渡す手動投票内容。省略時は新しいカートを用いる。</param>
    /// <param name="openBetSlip">買い目ウィンドウの表示要求。省略時は何もしない。</param>
    public ManualVotingContext(
        IIpatVotingService votingService,
        VoteHistoryStore historyStore,
        VoteConfirmationPresenter presenter,
        ManualVoteDisclaimerState disclaimerState,
        VotingGateSource gateSource,
        Func<DateTime>? nowProvider = null,
        Func<bool>? isVotingMonitoringActive = null,
        Func<VotingSettings?>? votingSettingsProvider = null,
        BetSlipCart? betSlipCart = null,
        Action? openBetSlip = null)
    {
        // Required dependencies throw ArgumentNullException here, so a partially built context
        // never escapes the constructor.
        VotingService = votingService ?? throw new ArgumentNullException(nameof(votingService));
        HistoryStore = historyStore ?? throw new ArgumentNullException(nameof(historyStore));
        Presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        DisclaimerState = disclaimerState ?? throw new ArgumentNullException(nameof(disclaimerState));
        GateSource = gateSource ?? throw new ArgumentNullException(nameof(gateSource));
        // The default reads local wall-clock time on every call, not UTC, because it is
        // DateTime.Now.
        NowProvider = nowProvider ?? (() => DateTime.Now);
        // Without a supplied predicate, monitoring is always reported as inactive.
        IsVotingMonitoringActive = isVotingMonitoringActive ?? (() => false);
        // The default returns null, so consumers must already handle missing settings.
        VotingSettingsProvider = votingSettingsProvider ?? (() => null);
        // A cart created here is reachable only through this property, so a bet slip window sees
        // it only if it is handed this context's BetSlipCart.
        BetSlipCart = betSlipCart ?? new BetSlipCart();
        // A no-op default lets callers invoke OpenBetSlip unconditionally.
        OpenBetSlip = openBetSlip ?? (() => { });
    }

    /// <summary>
    /// 買い目ウィンドウへ手動投票内容を渡し、実行は買い目の操作に委譲する。
    /// </summary>
    public BetSlipCart BetSlipCart { get; }

    /// <summary>
    /// 買い目ウィンドウの表示を要求する委譲。
    /// </summary>
    public Action OpenBetSlip { get; }

    /// <summary>投票の実行先ゲートウェイ。</summary>
    public IIpatVotingService VotingService { get; }

    /// <summary>履歴と冪等性のキー保存先。本番は<see cref="VoteHistoryStore"/>。</summary>
    public VoteHistoryStore HistoryStore { get; }

    /// <summary>危険確認の結果を経由する表現部(WPF依存は持たない)。</summary>
    public VoteConfirmationPresenter Presenter { get; }

    /// <summary>アプリ生存中だけ有効になる免責確認状態。</summary>
    public ManualVoteDisclaimerState DisclaimerState { get; }

    /// <summary>メンテナンス中であること等を毎回の投票直前に評価するゲート根拠。</summary>
    public VotingGateSource GateSource { get; }

    /// <summary>現在時刻の既定値（<c>DateTime.Now</c> 相当）。</summary>
    public Func<DateTime> NowProvider { get; }

    /// <summary>監視方式の自動投票で監視中であることを返す判定。</summary>
    public Func<bool> IsVotingMonitoringActive { get; }

    /// <summary>
    /// メンテナンス中判定（<see cref="VotingGateSource.IsUnderMaintenance"/> の委譲ゲッター）。
    /// 再判定ボタンから <see cref="VotingGateSource.Invalidate"/> を呼ぶ経路でも
    /// 参照するため、委譲のままゲート根拠 1 か所に依存させる。
    /// </summary>
    public Func<bool> IsUnderMaintenance => GateSource.IsUnderMaintenance;

    /// <summary>投票設定の既定値プロバイダー。</summary>
    public Func<VotingSettings?> VotingSettingsProvider { get; }

    /// <summary>
    /// 毎回の投票直前に評価する集約ゲート（即時投票のスコープで評価する）。
    /// </summary>
    public VotingGateResult EvaluateGate() => GateSource.Evaluate(VotingGateScope.ImmediateSubmission);
}
