namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票を行えない阻害要因。
    /// </summary>
    public enum VotingGateBlocker
    {
        /// <summary>
        /// 阻害要因なし（投票可能）。<see cref="VotingGateResult.DisabledReason"/> は
        /// <see cref="string.Empty"/> となる。
        /// </summary>
        None,

        /// <summary>投票機能の前提構成が不足している。</summary>
        NotConfigured,

        /// <summary>
        /// JV-Link が利用できない。
        /// </summary>
        JvLinkUnavailable,

        /// <summary>
        /// JRA-VAN 稼働情報がメンテナンス中である
        /// （<see cref="VotingGateScope.ImmediateSubmission"/> にのみ適用）。
        /// </summary>
        UnderMaintenance,

        /// <summary>
        /// 半自動投票が許可されていない（Pro プラン以外）。
        /// </summary>
        NotProPlan,

        /// <summary>IPAT 認証情報が未登録または不完全である。</summary>
        CredentialsMissing,

        /// <summary>設定で指定された ipatgo.exe が存在しない。</summary>
        IpatGoNotInstalled,
    }

    /// <summary>
    /// 投票ゲート評価の結果。
    /// <see cref="IsAvailable"/> と <see cref="DisabledReason"/> をともに <see cref="Blocker"/> から導くことで、
    /// 理由文言の更新忘れによる不整合を構造的に排除する。
    /// </summary>
    public readonly struct VotingGateResult : IEquatable<VotingGateResult>
    {
        /// <summary>阻害要因なしの既定値。</summary>
        public static VotingGateResult Available => new(VotingGateBlocker.None);

        /// <summary>投票機能が未構成の既定値。</summary>
        public static VotingGateResult NotConfigured => new(VotingGateBlocker.NotConfigured);

        public VotingGateResult(VotingGateBlocker blocker)
        {
            Blocker = blocker;
        }

        /// <summary>阻害要因。</summary>
        public VotingGateBlocker Blocker { get; }

        /// <summary>投票可能か（阻害要因が <see cref="VotingGateBlocker.None"/>）。</summary>
        public bool IsAvailable => Blocker == VotingGateBlocker.None;

        /// <summary>
        /// 投票不可の理由文言。<see cref="IsAvailable"/> が true のときは <see cref="string.Empty"/> を返す。
        /// </summary>
        public string DisabledReason => VotingGate.DescribeBlocker(Blocker);

        public void Deconstruct(out bool isAvailable, out string disabledReason)
        {
            isAvailable = IsAvailable;
            disabledReason = DisabledReason;
        }

        /// <summary>
        /// Equality compares Blocker alone, which matches the reason string being derived from it.
        /// </summary>
        public bool Equals(VotingGateResult other) => Blocker == other.Blocker;

        public override bool Equals(object? obj) => obj is VotingGateResult other && Equals(other);

        /// <summary>
        /// The enum value doubles as the hash, which is consistent with Equals.
        /// </summary>
        public override int GetHashCode() => (int)Blocker;

        public override string ToString() => IsAvailable ? "投票可" : $"投票不可 ({Blocker})";

        public static bool operator ==(VotingGateResult left, VotingGateResult right) => left.Equals(right);

        public static bool operator !=(VotingGateResult left, VotingGateResult right) => !left.Equals(right);
    }

    /// <summary>
    /// 投票可能ゲートの純粋評価と阻害要因の理由文言マッピング。
    /// 評価順序は未構成 → JV-Link → 即時投票専用のメンテナンス停止 → Pro → 認証情報 → ipatgo.exe。
    /// </summary>
    public static class VotingGate
    {
        /// <summary>投票機能の前提構成が不足しているときの操作不能理由。</summary>
        public const string NotConfiguredReason = "投票機能が利用できません。";

        /// <summary>
        /// JV-Link が利用できないときの操作不能理由。
        /// </summary>
        public const string JvLinkUnavailableReason = "JV-Link を初期化できなかったため、オッズや出走取消などの最新情報を取得できません。原因を解消して本ソフトを起動し直してください。";

        /// <summary>
        /// JRA-VAN がメンテナンス中のときの操作不能理由。
        /// </summary>
        public const string UnderMaintenanceReason = "JRA-VAN がメンテナンス中のため投票できません。復旧後に再度お試しください。";

        /// <summary>
        /// 送信前に JRA-VAN のメンテナンスを検出して投票を中止したときの文言。
        /// </summary>
        public const string MaintenanceAbortedBeforeSubmitReason = "JRA-VAN がメンテナンス中のため投票を中止しました。復旧後に再度お試しください。";

        /// <summary>IPAT への投票が Pro プラン限定であることを示す操作不能理由。</summary>
        public const string NotProPlanReason = "IPAT への投票は Pro プラン限定の機能です。";

        /// <summary>IPAT 認証情報が未登録または不完全のときの操作不能理由。</summary>
        public const string CredentialsMissingReason = "IPAT ページで認証情報を登録してください。";

        /// <summary>ipatgo.exe が未導入のときの操作不能理由。</summary>
        public const string IpatGoNotInstalledReason = "ipatgo.exe が見つかりません。設定画面から導入してください。";

        /// <summary>
        /// 投票可能ゲートを評価する（外部依存のない純粋関数）。
        /// 未構成 → JV-Link → メンテナンス（即時投票スコープの場合のみ）→ Pro → 認証情報 → ipatgo.exe の
        /// 固定順序で最初に該当した阻害要因を返す。認証情報と ipatgo.exe の判定関数は
        /// それより前の要因で決まった場合は呼ばれない。
        /// </summary>
        /// <param name="scope">評価するスコープ。</param>
        /// <param name="isVotingConfigured">投票機能の前提構成が揃っているか。</param>
        /// <param name="isJvLinkAvailable">JV-Link が利用可能か。</param>
        /// <param name="isUnderMaintenance">JRA-VAN 稼働情報がメンテナンス中か。</param>
        /// <param name="canSemiAutoVoting">半自動投票が許可されているか。</param>
        /// <param name="hasCompleteCredentials">IPAT 認証情報が揃っているかを返す関数。</param>
        /// <param name="isIpatGoInstalled">ipatgo.exe が導入済みかを返す関数。</param>
        public static VotingGateResult Evaluate(
            VotingGateScope scope,
            bool isVotingConfigured,
            bool isJvLinkAvailable,
            bool isUnderMaintenance,
            bool canSemiAutoVoting,
            Func<bool> hasCompleteCredentials,
            Func<bool> isIpatGoInstalled)
        {
            if (hasCompleteCredentials == null) throw new ArgumentNullException(nameof(hasCompleteCredentials));
            if (isIpatGoInstalled == null) throw new ArgumentNullException(nameof(isIpatGoInstalled));

            // The order decides which reason is shown when several blockers apply at once; for
            // example, not configured together with maintenance reports NotConfigured.
            if (!isVotingConfigured) return new VotingGateResult(VotingGateBlocker.NotConfigured);
            if (!isJvLinkAvailable) return new VotingGateResult(VotingGateBlocker.JvLinkUnavailable);
            // Maintenance blocks only the ImmediateSubmission scope; in other scopes evaluation
            // continues to the plan check.
            if (isUnderMaintenance && scope == VotingGateScope.ImmediateSubmission) return new VotingGateResult(VotingGateBlocker.UnderMaintenance);
            if (!canSemiAutoVoting) return new VotingGateResult(VotingGateBlocker.NotProPlan);
            // The delegates are called last and only when reached, so costly credential loading or
            // file probing is skipped once an earlier blocker is found.
            if (!hasCompleteCredentials()) return new VotingGateResult(VotingGateBlocker.CredentialsMissing);
            if (!isIpatGoInstalled()) return new VotingGateResult(VotingGateBlocker.IpatGoNotInstalled);

            return VotingGateResult.Available;
        }

        /// <summary>
        /// 阻害要因に対する操作不能理由文言を返す。
        /// <see cref="VotingGateBlocker.None"/> は <see cref="string.Empty"/> を返す。
        /// 定義済みメンバー以外は <see cref="ArgumentOutOfRangeException"/>。
        /// </summary>
        public static string DescribeBlocker(VotingGateBlocker blocker) => blocker switch
        {
            VotingGateBlocker.None => string.Empty,
            VotingGateBlocker.NotConfigured => NotConfiguredReason,
            VotingGateBlocker.JvLinkUnavailable => JvLinkUnavailableReason,
            VotingGateBlocker.UnderMaintenance => UnderMaintenanceReason,
            VotingGateBlocker.NotProPlan => NotProPlanReason,
            VotingGateBlocker.CredentialsMissing => CredentialsMissingReason,
            VotingGateBlocker.IpatGoNotInstalled => IpatGoNotInstalledReason,
            _ => throw new ArgumentOutOfRangeException(nameof(blocker), blocker, "理由文言が未定義の阻害要因です"),
        };
    }
}
