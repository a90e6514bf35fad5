/*
 * Registers the pipeline configuration service as one shared singleton, so every consumer reads
 * and writes through the same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Services.Pipeline;

namespace GalreMex.DependencyInjection
{
    /// <summary>
    /// <see cref="IServiceCollection"/> の拡張メソッド
    /// データパイプライン（設定永続化を含む）に関連するサービスを一括登録する
    /// </summary>
    public static class PipelineServiceCollectionExtensions
    {
        /// <summary>
        /// データパイプライン関連のサービスを一括登録する
        /// （<see cref="IPipelineConfigService"/> は UI/パイプラインの唯一の設定保存口）
        /// </summary>
        public static IServiceCollection AddPipelineServices(
            this IServiceCollection services)
        {
            // A single instance per container is what lets every caller share one settings store.
            services.AddSingleton<IPipelineConfigService, PipelineConfigService>();

            return services;
        }
    }
}
