/*
 * Bundles the voting gate's inputs as functions, so each evaluation reads current values rather
 * than a snapshot. FromServices wires services into those functions, substitutes defaults for any
 * missing service, and forwards property changes of the feature gate and maintenance state to
 * Changed. Evaluate feeds the functions into VotingGate.Evaluate and passes the credential and
 * ipatgo.exe checks lazily.
 */
using Nordatra.Ipat;
using Nordatra.WpfFoundation.Services;

using GalreMex.Services.License;

namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票可能ゲートの判定材料の供給源。
    /// <see cref="VotingGate.Evaluate(VotingGateScope, bool, bool, bool, bool, Func{bool}, Func{bool})"/>
    /// に渡す各判定材料を関数として保持する。
    /// </summary>
    public sealed class VotingGateSource
    {
        /// <summary>
        /// Each function is invoked at evaluation time. The credentials and ipatgo.exe functions
        /// are invoked only when every earlier check in VotingGate.Evaluate passes.
        /// </summary>
        private readonly Func<bool> _isJvLinkAvailable;
        private readonly Func<bool> _isUnderMaintenance;
        private readonly Func<bool> _canSemiAutoVoting;
        private readonly Func<bool> _hasCompleteCredentials;
        private readonly Func<bool> _isIpatGoInstalled;

        /// <param name="isJvLinkAvailable">JV-Link が利用可能かを返す関数。</param>
        /// <param name="isUnderMaintenance">JRA-VAN 稼働情報がメンテナンス中かを返す関数。</param>
        /// <param name="canSemiAutoVoting">半自動投票が許可されているかを返す関数。</param>
        /// <param name="hasCompleteCredentials">IPAT 認証情報が揃っているかを返す関数。</param>
        /// <param name="isIpatGoInstalled">ipatgo.exe が導入済みかを返す関数。</param>
        public VotingGateSource(
            Func<bool> isJvLinkAvailable,
            Func<bool> isUnderMaintenance,
            Func<bool> canSemiAutoVoting,
            Func<bool> hasCompleteCredentials,
            Func<bool> isIpatGoInstalled)
        {
            // Every function is required. A missing service is expressed by a function that
            // returns a default, never by null.
            _isJvLinkAvailable = isJvLinkAvailable ?? throw new ArgumentNullException(nameof(isJvLinkAvailable));
            _isUnderMaintenance = isUnderMaintenance ?? throw new ArgumentNullException(nameof(isUnderMaintenance));
            _canSemiAutoVoting = canSemiAutoVoting ?? throw new ArgumentNullException(nameof(canSemiAutoVoting));
            _hasCompleteCredentials = hasCompleteCredentials ?? throw new ArgumentNullException(nameof(hasCompleteCredentials));
            _isIpatGoInstalled = isIpatGoInstalled ?? throw new ArgumentNullException(nameof(isIpatGoInstalled));
        }

        /// <summary>
        /// 実サービスから供給源を構築する。
        /// 有償契約状態またはメンテナンス状態が変化したときは <see cref="Changed"/> を通知する。
        /// </summary>
        /// <param name="jvLinkAvailability">JV-Link の利用可否（未供給は利用可能として扱う）。</param>
        /// <param name="maintenanceState">JRA-VAN 稼働情報状態（未供給はメンテナンス中でないとして扱う）。</param>
        /// <param name="featureGate">有償契約状態（未供給は半自動投票不可として扱う）。</param>
        /// <param name="credentialStore">IPAT 認証情報の保管庫（未供給は認証情報なしとして扱う）。</param>
        /// <param name="votingSettingsProvider">
        /// 現在の投票設定を返す関数。ipatgo.exe の判定は評価のたびに現在の IpatGoPath で行う。
        /// </param>
        /// <param name="ipatGoInstallationDetector">ipatgo.exe の導入状態を判定する関数。
        /// 未指定時は <see cref="IpatGoInstallation"/> の判定を用いる。</param>
        public static VotingGateSource FromServices(
            IJvLinkAvailability? jvLinkAvailability,
            MaintenanceState? maintenanceState,
            IFeatureGateService? featureGate,
            IIpatCredentialStore? credentialStore,
            Func<VotingSettings> votingSettingsProvider,
            Func<string?, IpatGoInstallationResult>? ipatGoInstallationDetector = null)
        {
            // Only the settings provider is required; every other service may be null.
            if (votingSettingsProvider == null) throw new ArgumentNullException(nameof(votingSettingsProvider));

            // Without an injected detector, detection goes to IpatGoInstallation.Detect with the
            // current path and the constant "GalreMex".
            var detect = ipatGoInstallationDetector
                ?? ((string? ipatGoPath) => IpatGoInstallation.Detect(ipatGoPath, "GalreMex"));

            // Defaults for a null service: no JV-Link service means available, and no maintenance
            // state means not in maintenance. No feature gate means not permitted, and a missing
            // store or a null Load result means no credentials. A null settings object passes a
            // null path to the detector.
            var source = new VotingGateSource(
                isJvLinkAvailable: () => jvLinkAvailability?.IsAvailable ?? true,
                isUnderMaintenance: () => maintenanceState?.IsUnderMaintenance ?? false,
                canSemiAutoVoting: () => featureGate?.CanSemiAutoVoting ?? false,
                hasCompleteCredentials: () => credentialStore?.Load()?.IsComplete == true,
                isIpatGoInstalled: () => detect(votingSettingsProvider()?.IpatGoPath).IsInstalled);

            // Only these two inputs raise Changed on their own. Changes to credentials, the
            // ipatgo.exe path or JV-Link need an explicit NotifyChanged call. The handlers capture
            // source, and no handle to remove them is kept.
            if (featureGate != null)
            {
                featureGate.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(IFeatureGateService.CanSemiAutoVoting))
                    {
                        source.NotifyChanged();
                    }
                };
            }

            if (maintenanceState != null)
            {
                maintenanceState.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MaintenanceState.IsUnderMaintenance))
                    {
                        source.NotifyChanged();
                    }
                };
            }

            return source;
        }

        /// <summary>
        /// 判定材料の入力が変化したことを通知する。
        /// </summary>
        public event EventHandler? Changed;

        /// <summary>判定材料の入力変化を通知する。</summary>
        public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// メンテナンス中かを返す関数。
        /// </summary>
        public Func<bool> IsUnderMaintenance => _isUnderMaintenance;

        /// <summary>
        /// 現在の判定材料で投票ゲートを評価する（投票機能は構成済みとして扱う）。
        /// </summary>
        public VotingGateResult Evaluate(VotingGateScope scope) => VotingGate.Evaluate(
            scope,
            isVotingConfigured: true,
            isJvLinkAvailable: _isJvLinkAvailable(),
            isUnderMaintenance: _isUnderMaintenance(),
            canSemiAutoVoting: _canSemiAutoVoting(),
            hasCompleteCredentials: _hasCompleteCredentials,
            isIpatGoInstalled: _isIpatGoInstalled);

        /// <summary>
        /// 供給源を指定して投票ゲートを評価する。
        /// 供給源が null、または投票機能が未構成の場合は
        /// <see cref="VotingGateResult.NotConfigured"/> を返す。
        /// </summary>
        public static VotingGateResult Evaluate(VotingGateSource? source, VotingGateScope scope, bool isVotingConfigured)
        {
            // A null source or an unconfigured feature yields NotConfigured without calling any
            // input function.
            return source != null && isVotingConfigured
                ? source.Evaluate(scope)
                : VotingGateResult.NotConfigured;
        }
    }
}
