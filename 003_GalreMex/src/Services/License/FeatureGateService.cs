using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Infrastructure;
using GalreMex.Services.License;

namespace GalreMex.Services.License
{
    /// <summary>
    /// EntitlementResponseの状態をもとに、UI側が<see cref="INotifyPropertyChanged"/>で扱える機能別の利用可否へ変換するサービス。
    /// </summary>
    public partial class FeatureGateService : ObservableObject, IFeatureGateService, IDisposable
    {
        private const string GuestPlan = "guest";

        private readonly ILicenseService _licenseService;
        private readonly bool _isReviewMode;
        private readonly TimeProvider _timeProvider;
        private readonly ITrialEndingNotificationScheduler _trialEndingScheduler;
        private readonly EventSubscriptionManager _subscriptions = new EventSubscriptionManager();
        private GalreMex.Services.License.Models.EntitlementResponse? _trialEndingEntitlement;
        private DateTimeOffset _trialEndingServerTimeAtObservation;
        private long _trialEndingEntitlementTimestamp;

        [ObservableProperty]
        private bool _canPredict;

        [ObservableProperty]
        private bool _canTrain;

        [ObservableProperty]
        private bool _canTrainingData;

        [ObservableProperty]
        private bool _canBacktest;

        [ObservableProperty]
        private bool _canPastRaceData;

        [ObservableProperty]
        private bool _canWin5;

        [ObservableProperty]
        private bool _canStakingOptimization;

        [ObservableProperty]
        private bool _canSemiAutoVoting;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasRaceLimit))]
        [NotifyPropertyChangedFor(nameof(RaceLimitDescription))]
        private RaceAccessMode _raceAccess;

        [ObservableProperty]
        private bool _isDeviceNotRegistered;

        [ObservableProperty]
        private bool _isTrialDeviceBlocked;

        /// <summary>
        /// 支払いに関する警告。nullの間は警告UIを隠す。
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPaymentWarning))]
        private string? _paymentWarning;

        /// <summary>
        /// 猶予期間の終了時刻（RFC3339文字列）。
        /// 表示用文言は<see cref="GracePeriodEndText"/>で分けて保持する。
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GracePeriodEndText))]
        private string? _gracePeriodEnd;

        [ObservableProperty]
        private bool _isServerUnavailable;

        /// <summary>
        /// セッションが切れてゲスト相当で継続している状態。
        /// </summary>
        [ObservableProperty]
        private bool _isSignedOut;

        /// <summary>
        /// nullの場合がサーバ正常であることを示す。障害時やログアウト時は表示用の文言が入る。
        /// </summary>
        [ObservableProperty]
        private string? _fallbackMessage;

        [ObservableProperty]
        private bool _hasTrialEndingSoon;

        [ObservableProperty]
        private string? _trialEndingMessage;

        /// <summary>
        /// <see cref="PaymentWarning"/>が空でないかどうか。boolバインディング用。
        /// </summary>
        public bool HasPaymentWarning => !string.IsNullOrEmpty(PaymentWarning);

        /// <summary>
        /// <see cref="GracePeriodEnd"/>を現地時刻で表示する。
        /// 未設定またはパースに失敗した場合はnull。
        /// </summary>
        public string? GracePeriodEndText
        {
            get
            {
                if (string.IsNullOrEmpty(GracePeriodEnd))
                {
                    return null;
                }
                // RoundtripKind keeps the offset in the string, so ToLocalTime below converts from
                // the server's stated zone.
                if (!DateTimeOffset.TryParse(
                        GracePeriodEnd,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var endTime))
                {
                    return null;
                }

                var local = endTime.ToLocalTime();
                return $"（{local.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)} まで）";
            }
        }

        /// <summary>
        /// Both None and FreeLimited count as limited.
        /// </summary>
        public bool HasRaceLimit => RaceAccess != RaceAccessMode.Unlimited;

        public string RaceLimitDescription => RaceAccess switch
        {
            RaceAccessMode.Unlimited => "全レース予想できます",
            RaceAccessMode.None => "このデバイスでは予想できません",
            _ => "無料プランは各競馬場の1Rと、アプリが選定する平地1レースのみ予想できます（Pro で全レース解禁）",
        };

        public FeatureGateService(ILicenseService licenseService, bool isReviewMode = false)
            : this(licenseService, isReviewMode, TimeProvider.System, new DispatcherTrialEndingNotificationScheduler())
        {
        }

        internal FeatureGateService(
            ILicenseService licenseService,
            bool isReviewMode,
            TimeProvider timeProvider,
            ITrialEndingNotificationScheduler trialEndingScheduler)
        {
            _licenseService = licenseService;
            _isReviewMode = isReviewMode;
            // The time provider and scheduler are required, while a null licence service is
            // allowed and falls back to guest.
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _trialEndingScheduler = trialEndingScheduler ?? throw new ArgumentNullException(nameof(trialEndingScheduler));

            // Review mode returns before subscribing, so EntitlementChanged never alters the
            // unlocked state.
            if (_isReviewMode)
            {
                ApplyReviewMode();
                return;
            }

            // ライセンスサービスや現在のentitlementがない場合はゲストのフォールバックを使う。
            var entitlement = _licenseService?.CurrentEntitlement ?? GalreMex.Services.License.Models.EntitlementResponse.CreateGuestFallback();
            ApplyEntitlement(entitlement);

            // Without a licence service the guest fallback applied above stays fixed for the life
            // of this instance.
            if (_licenseService != null)
            {
                _subscriptions.Subscribe<ILicenseService, GalreMex.Services.License.Models.EntitlementResponse>(
                    _licenseService,
                    nameof(ILicenseService.EntitlementChanged),
                    OnEntitlementChanged);
            }
        }

        /// <summary>
        /// レビュー/テスト用：全機能・全レースを解禁する
        /// （<see cref="RaceAccessMode.Unlimited"/>）。<see cref="ILicenseService"/>には一切アクセスしない。
        /// </summary>
        private void ApplyReviewMode()
        {
            CanPredict = true;
            CanTrain = true;
            CanTrainingData = true;
            CanBacktest = true;
            CanPastRaceData = true;
            CanWin5 = true;
            CanStakingOptimization = true;
            CanSemiAutoVoting = true;
            RaceAccess = RaceAccessMode.Unlimited;
            IsDeviceNotRegistered = false;
            IsTrialDeviceBlocked = false;
            HasTrialEndingSoon = false;
            TrialEndingMessage = null;
            IsServerUnavailable = false;
            IsSignedOut = false;
        }

        private void OnEntitlementChanged(object? sender, GalreMex.Services.License.Models.EntitlementResponse entitlement)
        {
            ApplyEntitlement(entitlement);
        }

        private void ApplyEntitlement(GalreMex.Services.License.Models.EntitlementResponse entitlement)
        {
            var deviceNotRegistered = entitlement.DeviceStatus == "not_registered";
            var trialBlocked = entitlement.DeviceStatus == "trial_blocked";
            // A not-registered or trial-blocked device is not treated as restricted; it keeps
            // features but runs on the guest plan.
            var devicePlanOverridden = deviceNotRegistered || trialBlocked;
            var deviceRestricted = !devicePlanOverridden && GalreMex.Services.License.Models.DeviceStatuses.IsRestricted(entitlement.DeviceStatus);

            // 未登録デバイスの通知は、Pro相当のプランに当てはまる場合に限る。
            IsDeviceNotRegistered = deviceNotRegistered && RaceAccessPolicy.IsProPlan(entitlement.Plan);
            IsTrialDeviceBlocked = trialBlocked;
            if (deviceRestricted)
            {
                CanPredict = false;
                CanTrain = false;
                CanTrainingData = false;
                CanBacktest = false;
                CanPastRaceData = false;
                CanWin5 = false;
                CanStakingOptimization = false;
                CanSemiAutoVoting = false;
            }
            else
            {
                // When the device overrides the plan, the per-plan policies see the guest plan
                // instead of the entitlement's plan.
                var plan = devicePlanOverridden ? GuestPlan : entitlement.Plan;

                CanPredict = true;
                CanTrain = true;
                CanTrainingData = true;
                CanBacktest = true;
                CanPastRaceData = true;
                CanWin5 = Win5AccessPolicy.CanWin5(plan);
                CanStakingOptimization = StakingAccessPolicy.CanStakingOptimization(plan);
                CanSemiAutoVoting = VotingAccessPolicy.CanSemiAutoVoting(plan);
            }

            // RaceAccess is computed after the Can* flags because it depends on CanPredict; a
            // restricted device therefore always gets None.
            RaceAccess = !CanPredict
                ? RaceAccessMode.None
                : devicePlanOverridden
                    ? RaceAccessMode.FreeLimited
                    : RaceAccessPolicy.GetRaceAccessMode(entitlement.Plan);
            PaymentWarning = entitlement.PaymentWarning;
            GracePeriodEnd = entitlement.GracePeriodEnd;
            ApplyTrialEndingNotification(entitlement);
            IsServerUnavailable = entitlement.IsFallback;
            IsSignedOut = entitlement.IsSignedOut;
            FallbackMessage = entitlement.FallbackMessage;
        }

        private void ApplyTrialEndingNotification(GalreMex.Services.License.Models.EntitlementResponse entitlement)
        {
            var receivedTimestamp = _timeProvider.GetTimestamp();
            var oldEntitlement = _trialEndingEntitlement;
            // The estimate carried over from the previous observation is only trusted when server
            // time, email and trial end are unchanged; otherwise MinValue lets the new server time
            // win outright.
            var estimatedServerTimeAtReceipt = oldEntitlement is not null &&
                oldEntitlement.ServerTime == entitlement.ServerTime &&
                string.Equals(oldEntitlement.Email, entitlement.Email, StringComparison.Ordinal) &&
                string.Equals(oldEntitlement.TrialEnd, entitlement.TrialEnd, StringComparison.Ordinal)
                    ? EstimateTrialServerTime(receivedTimestamp)
                    : DateTimeOffset.MinValue;

            // The entitlement must be stored before the observation time is rebased, because
            // RefreshTrialEndingNotification reads it and EstimateTrialServerTime above still
            // needs the old observation values.
            _trialEndingEntitlement = entitlement;
            var localTime = _timeProvider.GetUtcNow();
            _trialEndingServerTimeAtObservation = entitlement.ServerTime;
            // The observation point is the latest of server time, local UTC time and the
            // carried-over estimate, so the estimated clock never moves backwards across repeated
            // identical entitlements.
            if (localTime > _trialEndingServerTimeAtObservation)
            {
                _trialEndingServerTimeAtObservation = localTime;
            }
            if (estimatedServerTimeAtReceipt > _trialEndingServerTimeAtObservation)
            {
                _trialEndingServerTimeAtObservation = estimatedServerTimeAtReceipt;
            }
            // The timestamp is the one taken on entry, so elapsed time is measured from the same
            // instant the estimate was computed for.
            _trialEndingEntitlementTimestamp = receivedTimestamp;
            RefreshTrialEndingNotification();
        }

        private DateTimeOffset EstimateTrialServerTime(long timestamp)
        {
            try
            {
                // Server time is advanced by monotonic elapsed time, not wall-clock time, so local
                // clock changes do not shift it. For example, an observation at 10:00:00 and 90
                // seconds of elapsed ticks gives 10:01:30.
                return _trialEndingServerTimeAtObservation +
                    _timeProvider.GetElapsedTime(_trialEndingEntitlementTimestamp, timestamp);
            }
            catch (ArgumentOutOfRangeException)
            {
                // An out-of-range elapsed time maps to MaxValue, which makes the later comparison
                // in ApplyTrialEndingNotification always take it.
                return DateTimeOffset.MaxValue;
            }
        }

        private void RefreshTrialEndingNotification()
        {
            // Any pending refresh is cancelled first so that at most one scheduled transition
            // exists; this method reschedules itself below.
            _trialEndingScheduler.Cancel();
            var entitlement = _trialEndingEntitlement;
            if (entitlement is null)
            {
                TrialEndingMessage = null;
                HasTrialEndingSoon = false;
                return;
            }

            var estimatedServerTime = EstimateTrialServerTime(_timeProvider.GetTimestamp());
            TrialEndingMessage = TrialEndingNotification.CreateMessage(
                entitlement,
                estimatedServerTime);
            HasTrialEndingSoon = TrialEndingMessage is not null;

            var nextTransitionDelay = TrialEndingNotification.GetNextTransitionDelay(
                entitlement,
                estimatedServerTime);
            if (nextTransitionDelay.HasValue)
            {
                // The refresh re-runs itself at each message transition, so the notice changes
                // without a new entitlement arriving.
                _trialEndingScheduler.Schedule(nextTransitionDelay.Value, RefreshTrialEndingNotification);
            }
        }

        /// <summary>
        /// レビュー/テストモードで起動中かどうか。レビュー用バナーの出し分けに使う。
        /// </summary>
        public bool IsReviewMode => _isReviewMode;

        /// <summary>
        /// 通知スケジューラと<see cref="ILicenseService.EntitlementChanged"/>の購読を解放する。
        /// </summary>
        public void Dispose()
        {
            // Cancelling the scheduler first stops a pending refresh from firing after the
            // subscription is released.
            _trialEndingScheduler.Dispose();
            _subscriptions.Dispose();
        }
    }
}
