using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Training.Trainers;
using GalreMex.Trainers.MLNet.DependencyInjection;
using GalreMex.Trainers.TorchSharp.DependencyInjection;

namespace GalreMex.DependencyInjection
{
    /// <summary>
    /// <see cref="IServiceCollection"/> の拡張メソッド
    /// トレーナー登録を一括で行う
    /// </summary>
    public static class TrainerServiceCollectionExtensions
    {
        /// <summary>
        /// トレーナー関連のサービスをDIコンテナに登録する
        /// <para>
        /// 使用例:
        /// <code>
        /// services.AddTrainers();
        /// </code>
        /// </para>
        /// </summary>
        public static IServiceCollection AddTrainers(
            this IServiceCollection services)
        {
            // Singleton, so every consumer sees the same registry instance.
            services.AddSingleton<ITrainerRegistry, TrainerRegistry>();
            // The registry reads every ITrainerProvider: ML.NET (004) and TorchSharp (005).
            services.AddMLNetTrainers();
            services.AddTorchSharpTrainers();

            return services;
        }
    }
}
