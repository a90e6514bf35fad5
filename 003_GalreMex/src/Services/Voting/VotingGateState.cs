/*
 * Caches the latest gate result so IsAvailable and DisabledReason always come from the same
 * evaluation. Both change only when RefreshGateState runs.
 */
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;

using GalreMex.Services.License;

namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票ゲートの評価結果を保持する。
    /// IsAvailable と DisabledReason は同一の評価結果から導き、
    /// 片方だけが更新される不整合を防ぐ。
    /// </summary>
    public sealed class VotingGateState
    {
        private readonly Func<bool> _isVotingConfigured;
        private readonly VotingGateSource? _gateSource;

        // 初回の RefreshGateState までは未構成として扱う。
        private VotingGateResult _result = VotingGateResult.NotConfigured;

        /// <param name="isVotingConfigured">投票機能が構成済みかを返す関数。</param>
        /// <param name="gateSource">判定材料の供給源（null は未構成として扱う）。</param>
        public VotingGateState(Func<bool> isVotingConfigured, VotingGateSource? gateSource)
        {
            // A null gate source is allowed and makes every refresh return NotConfigured.
            _isVotingConfigured = isVotingConfigured ?? throw new ArgumentNullException(nameof(isVotingConfigured));
            _gateSource = gateSource;
        }

        /// <summary>投票可能かどうか。</summary>
        public bool IsAvailable => _result.IsAvailable;

        /// <summary>投票不可の理由文言（投票可能なときは空文字）。</summary>
        public string DisabledReason => _result.DisabledReason;

        /// <summary>
        /// 即時投票スコープで投票ゲートを再評価する。
        /// </summary>
        public void RefreshGateState()
        {
            // The configured flag is re-read on each refresh. The evaluation uses the
            // immediate-submission scope, so maintenance can block it once the earlier checks
            // pass.
            _result = VotingGateSource.Evaluate(_gateSource, VotingGateScope.ImmediateSubmission, _isVotingConfigured());
        }
    }
}
