/*
 * Exposes the ML.NET and LightGBM trainer definitions as one ITrainerProvider and registers that
 * provider with dependency injection. GetDefinitions is an iterator: each enumeration constructs
 * new definition objects in a fixed order of binary classification, regression, then ranking.
 */
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Training.Trainers;
using GalreMex.Trainers.MLNet.Definitions;

namespace GalreMex.Trainers.MLNet
{
    /// <summary>
    /// ML.NET/LightGBMトレーナープロバイダー
    /// </summary>
    public sealed class MLNetTrainerProvider : ITrainerProvider
    {
        /// <summary>
        /// 利用可能なトレーナー定義を取得
        /// </summary>
        public IEnumerable<ITrainerDefinition> GetDefinitions()
        {
            // 二値分類用トレーナー
            yield return new LightGbmBinaryDefinition();
            // Every trainer yielded here is a separate instance, so state held on one definition
            // is not shared across enumerations.
            yield return new FastTreeBinaryDefinition();
            yield return new FastForestBinaryDefinition();
            yield return new SdcaLogisticRegressionDefinition();
            yield return new LinearSvmDefinition();

            // 回帰用トレーナー
            yield return new LightGbmRegressionDefinition();
            yield return new FastTreeRegressionDefinition();
            yield return new FastForestRegressionDefinition();
            yield return new SdcaRegressionDefinition();

            // ランキング用トレーナー
            yield return new LightGbmRankingDefinition();
        }
    }
}

namespace GalreMex.Trainers.MLNet.DependencyInjection
{
    /// <summary>
    /// ML.NETトレーナーのDI登録拡張
    /// </summary>
    public static class MLNetTrainerServiceCollectionExtensions
    {
        /// <summary>
        /// ML.NETトレーナーを登録
        /// </summary>
        public static IServiceCollection AddMLNetTrainers(this IServiceCollection services)
        {
            // The provider is a singleton, but its definitions are rebuilt on every GetDefinitions
            // call. Calling this method twice adds a second registration.
            services.AddSingleton<ITrainerProvider, MLNetTrainerProvider>();
            // Returns the same collection so that registrations can be chained.
            return services;
        }
    }
}
