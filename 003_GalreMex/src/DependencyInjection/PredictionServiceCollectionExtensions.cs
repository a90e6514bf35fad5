/*
 * Registers the prediction stack. The inference services are singletons and are shared across
 * resolutions. The prediction service, the expected-value calculator and the window view models
 * are transient. The prediction tab components use TryAddTransient. The two window view models are
 * built by factories that treat the voting context, the feature gate and the app settings as
 * optional.
 */
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.Inference;
using GalreMex.Services.TrackRecord;
using GalreMex.Services.Voting;
using GalreMex.ViewModels.Prediction;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.Services.License;
using GalreMex.Services.WeeklyPrediction;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalreMex.DependencyInjection
{
    /// <summary>
    /// <see cref="IServiceCollection"/> の拡張メソッド
    /// 予測機能に関連するサービスを一括登録する
    /// </summary>
    public static class PredictionServiceCollectionExtensions
    {
        /// <summary>
        /// 予測機能に関連するサービスを一括登録する
        /// </summary>
        public static IServiceCollection AddPrediction(
            this IServiceCollection services)
        {
            // AddTelemetry calls this too. Either method can run first.
            services.AddJvLinkAvailability();

            services.AddSingleton<IInferenceFeatureExtractor, InferenceFeatureExtractor>();
            services.AddSingleton<IInferenceTransformService, InferenceTransformService>();
            services.AddSingleton<IModelInferenceService, ModelInferenceService>();
            services.AddSingleton<ISampleRaceSelector, SampleRaceSelector>();
            services.AddSingleton<IRcvnSyncService, RcvnSyncService>();
            // Transient, so each resolution gets a fresh service over the shared singleton
            // inference services.
            services.AddTransient<IPredictionService, PredictionService>();
            services.AddTransient<IExpectedValueCalculator, ExpectedValueCalculator>();

            // 予測タブ向けコンポーネント（TryAddTransient でユーザー登録を尊重）
            services.TryAddTransient<PredictionModelSelector>();
            services.TryAddTransient<RaceListManager>();
            services.TryAddTransient<PredictionResultManager>();
            services.TryAddTransient<PredictionProgressTracker>();
            services.TryAddTransient<ProbabilityCalibrationManager>();
            services.TryAddTransient<BetFilterViewModel>();

            services.AddTransient<PredictionTabViewModel>();
            // ManualVotingContext comes from GetService, so the view model receives null when it
            // is not registered. The BetFilterViewModel here is a new transient instance for each
            // window.
            services.AddTransient<ExpectedValueWindowViewModel>(sp =>
                new ExpectedValueWindowViewModel(
                    sp.GetRequiredService<IExpectedValueCalculator>(),
                    sp.GetService<GalreMex.Services.Voting.ManualVotingContext>(),
                    sp.GetRequiredService<BetFilterViewModel>()));
            // The feature gate, app settings and voting context may be null if not registered.
            // This lets the window resolve even in a container without AddLicense or
            // AddLicenseOrReviewMode. The track record store is required.
            services.AddTransient<EdgeFinderWindowViewModel>(sp =>
                new EdgeFinderWindowViewModel(
                    sp.GetRequiredService<IExpectedValueCalculator>(),
                    sp.GetRequiredService<ITrackRecordStore>(),
                    sp.GetService<IFeatureGateService>(),
                    sp.GetService<AppSettings>(),
                    sp.GetService<GalreMex.Services.Voting.ManualVotingContext>()));
            services.AddTransient<ModelDetailWindowViewModel>();

            return services;
        }
    }
}
