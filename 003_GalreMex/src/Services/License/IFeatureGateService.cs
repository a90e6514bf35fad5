using System.ComponentModel;

namespace GalreMex.Services.License
{
    /// <summary>
    /// 契約状態から導いた機能別の利用可否 (<see cref="FeatureGateService"/>)。
    /// 変化は <see cref="INotifyPropertyChanged.PropertyChanged"/> で通知する。
    /// </summary>
    public interface IFeatureGateService : INotifyPropertyChanged
    {
        bool CanPredict { get; }
        bool CanTrain { get; }
        bool CanTrainingData { get; }
        bool CanBacktest { get; }
        bool CanPastRaceData { get; }
        bool CanWin5 { get; }
        bool CanStakingOptimization { get; }

        /// <summary>IPAT への半自動投票 (投票・自動投票・入金) を使えるか。</summary>
        bool CanSemiAutoVoting { get; }

        RaceAccessMode RaceAccess { get; }
        bool HasRaceLimit { get; }
        string RaceLimitDescription { get; }
        bool IsDeviceNotRegistered { get; }
        bool IsTrialDeviceBlocked { get; }
        string? PaymentWarning { get; }
        bool HasPaymentWarning { get; }
        string? GracePeriodEnd { get; }
        string? GracePeriodEndText { get; }
        bool IsServerUnavailable { get; }
        bool IsSignedOut { get; }
        string? FallbackMessage { get; }
        bool HasTrialEndingSoon { get; }
        string? TrialEndingMessage { get; }
        bool IsReviewMode { get; }
    }
}
